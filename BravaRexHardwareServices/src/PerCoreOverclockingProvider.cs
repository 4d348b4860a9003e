using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServices;
using static BravaRex.Common.CommonDefinitions;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Maps each supported per-core overclocking feature to its service name and supplies the
    /// labels and JSON templates for core-scoped get and set commands under
    /// Platform.SOC.Overclocking.
    /// </summary>
    public class PerCoreOverclockingProvider : PerCoreProviderBase
    {

        /// <summary>
        /// Constructor with feature object passed in
        /// </summary>
        /// <param name="feature"></param>
        public PerCoreOverclockingProvider(PerCoreFeature feature ) : base(feature)
        {

        }


        /// <summary>
        /// Returns the Hw Service supported PerCore Overclocking features
        /// </summary>
        public static Dictionary<PerCoreFeature, String> supportedFeatures = new Dictionary<PerCoreFeature, string>{ 
            { PerCoreFeature.MAX_PERF,        "MaxPerformance"            },
            { PerCoreFeature.DESIRED_PERF,    "DesiredPerformance"        },
            { PerCoreFeature.VOLTAGE,         "Voltage"                   },
            { PerCoreFeature.TARGET_RATIO,    "TargetRatioValue"          },
        };

        /// <summary>
        /// Return the name of the Per Core Overclocking features
        /// </summary>
        public override string FeatureName
        {
            // The dictionary lookup throws KeyNotFoundException for any Feature not listed,
            // including the counter features handled by PerCoreCounterProvider.
            get
            {
                // The name goes under FeatureLabel ("FeatureName"), the key the templates leave
                // empty; both result labels are "CoreScopedAction", unlike the command labels.
                return supportedFeatures[Feature];
            }
        }

        /// <summary>
        /// Returns the JSON string label for the feature
        /// </summary>
        public override string FeatureLabel => "FeatureName";

        /// <summary>
        /// Returns the JSON string label for the set command
        /// </summary>
        public override string SetCommandLabel => "SetCoreScopedValues";

        /// <summary>
        /// Returns the JSON string label for the get command
        /// </summary>
        public override string GetCommandLabel => "GetCoreScopedValues";

        /// <summary>
        /// Returns the JSON string label for the set result
        /// </summary>
        public override string SetResultLabel => "CoreScopedAction";

        /// <summary>
        /// Returns the JSON string label for the get result
        /// </summary>
        public override string GetResultLabel => "CoreScopedAction";

        /// <summary>
        /// Returns the Overclocking provider path
        /// </summary>
        public override string ProviderPath => "Platform.SOC.Overclocking";

        /// <summary>
        /// Returns the Overclocking provider JSON set command
        /// </summary>
        public override string SetCommandJsonString => setCoreScopedValuesString;

        /// <summary>
        /// Returns the Overclocking provider JSON get command
        /// </summary>
        public override string GetCommandJsonString => getCoreScopedValuesString;


        #region Provider Commands JSON string
        // Get command JSON
        private static string getCoreScopedValuesString =
        @"
            {
                ""GetCoreScopedValues"": {
                    ""AffinityData"" : [
                        {""Group"" : 0,
                        ""AffinityMask"" : 0}
                    ],
                    ""FeatureName"" : """"
                }
            }
        ";
        // Set command JSON
        private static string setCoreScopedValuesString =
        @"
            {
                ""SetCoreScopedValues"": {
                    ""AffinityData"" : [
                        {""Group"" : 0,
                        ""AffinityMask"" : 0,
                        ""Data"" : 0}
                    ],
                    ""FeatureName"" : """"
                }
            }
        ";
        #endregion
    }
}
