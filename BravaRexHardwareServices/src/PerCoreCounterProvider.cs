using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;
using static BravaRex.Common.CommonDefinitions;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Maps each supported counter feature to the name the hardware service knows it by, and
    /// supplies the labels and JSON templates for its get and set commands under the
    /// Platform.CPU.Counters path.
    /// </summary>
    public class PerCoreCounterProvider : PerCoreProviderBase
    {

        /// <summary>
        /// Constructor with feature object passed in.
        /// </summary>
        /// <param name="feature"></param>
        public PerCoreCounterProvider(PerCoreFeature feature) : base(feature)
        {

        }


        /// <summary>
        /// Returns the Hw Service supported PerCore Counter features
        /// </summary>
        public static Dictionary<PerCoreFeature, String> supportedFeatures = new Dictionary<PerCoreFeature, string>{
            { PerCoreFeature.PERF_GLBL_CTRL,    "PerfmonGlobalCtrl"           },
            { PerCoreFeature.FIXED_CTR_CTRL,    "FixedCounterCtrl"            },
            { PerCoreFeature.FIXED_CTR1,        "FixedCounter1"               },
            { PerCoreFeature.FIXED_CTR2,        "FixedCounter2"               },
            { PerCoreFeature.TIME_STAMP_COUNTER,"TimeStampCounter"            },
            { PerCoreFeature.APERF,             "APerf"                       },
            { PerCoreFeature.MPERF,             "MPerf"                       },

        };

        /// <summary>
        /// Return the name of the Per Core Counter features
        /// </summary>
        public override string FeatureName
        {
            // Only features listed in supportedFeatures can be named; any other Feature value
            // makes this getter throw KeyNotFoundException.
            get
            {
                // The returned name is the value to place under FeatureLabel ("CounterName") in
                // the command template, which is left empty in both templates.
                return supportedFeatures[Feature];
            }
        }


        /// <summary>
        /// Returns the JSON string label for the feature
        /// </summary>
        public override string FeatureLabel => "CounterName";

        /// <summary>
        /// Returns the JSON string label for the set command
        /// </summary>
        public override string SetCommandLabel => "SetCoresCounter";

        /// <summary>
        /// Returns the JSON string label for the get command
        /// </summary>
        public override string GetCommandLabel => "GetCoresCounter";

        /// <summary>
        /// Returns the JSON string label for the set result
        /// </summary>
        public override string SetResultLabel => "SetCoresCounter";
        /// <summary>
        /// Returns the JSON string label for the get result
        /// </summary>
        public override string GetResultLabel => "GetCoresCounter";
        /// <summary>
        /// Returns the core counter provider path
        /// </summary>
        public override string ProviderPath => "Platform.CPU.Counters";

        /// <summary>
        /// Returns the core counter provider set command
        /// </summary>
        public override string SetCommandJsonString => setCoresCounterString;

        /// <summary>
        /// Returns the core counter provider get command
        /// </summary>
        public override string GetCommandJsonString => getCoresCounterString;


        #region Provider Commands JSON string

        // Get command JSON
        private static string getCoresCounterString =
        @"
            {
                ""GetCoresCounter"": {
                    ""AffinityData"" : [
                        {""Group"" : 0,
                        ""AffinityMask"" : 0}
                    ],
                    ""CounterName"" : """"
                }
            }
        ";

        // Set command JSON
        private static string setCoresCounterString =
        @"
            {
                ""SetCoresCounter"": {
                    ""AffinityData"" : [
                        {""Group"" : 0,
                        ""AffinityMask"" : 0,
                        ""Data"" : 0}
                    ],
                    ""CounterName"" : """"
                }
            }
        ";
        #endregion
    }
}
