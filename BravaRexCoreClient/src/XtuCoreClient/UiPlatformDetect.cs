using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using Intel.Benchmark.SDK.Profile;
using Intel.Overclocking.SDK.ServiceInfo;

namespace XtuCoreClient
{
    /// <summary>
    /// Platform features as the server's service information and the benchmark library report
    /// them. The server reports no MidnightCanyon support, so that reads false.
    /// </summary>
    public class UiPlatformDetect : IUiPlatformDetect
    {
        public ProcessorFamily ProcessorFamily
        {
            get
            {
                Enum.TryParse(ServiceInfoLibrary.Instance.Processor.ProcessorFamily(), out ProcessorFamily family);
                return family;
            }
        }

        /// <summary>
        /// Whether the benchmark library offers a benchmark whose results can be compared online.
        /// </summary>
        public bool IsHWBOTSupported
        {
            get
            {
                BenchmarkLibrary.Instance.Initialize(false);
                return BenchmarkLibrary.Instance.AvailableBenchmarks.Any(b => b.HWBOTSupported);
            }
        }

        public bool IsMidnightCanyonSupported
        {
            get { return false; }
        }

        /// <summary>
        /// From the known processors' table; false for a processor it does not hold.
        /// </summary>
        public bool IsPerPointVoltageOffsetSupported
        {
            get
            {
                Enum.TryParse(ServiceInfoLibrary.Instance.Processor.ProcessorModel(), out ProcessorModel model);
                return ProcessorInfo.Entries.TryGetValue(ProcessorFamily, out Dictionary<ProcessorModel, ProcessorInfo.ProcessorInfoEntry> models)
                    && models.TryGetValue(model, out ProcessorInfo.ProcessorInfoEntry entry)
                    && entry.SupportsPerPointVoltageOffset;
            }
        }

        public bool IsClient
        {
            get { return ServiceInfoLibrary.Instance.TryLookupItem("IsClient", out string value) && bool.Parse(value); }
        }
    }
}
