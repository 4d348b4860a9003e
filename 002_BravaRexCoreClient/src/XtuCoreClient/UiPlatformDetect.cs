using System;
using System.Collections.Generic;
using BravaRex.Common;
using Intel.Overclocking.SDK.ServiceInfo;

namespace XtuCoreClient
{
    /// <summary>
    /// Platform features as the server's service information reports them. The server reports
    /// no HWBOT or MidnightCanyon support, so both read false.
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

        public bool IsHWBOTSupported
        {
            get { return false; }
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
