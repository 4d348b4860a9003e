/*
 * Supplies the labels and JSON templates for the TargetPstateValue feature under the
 * Platform.CPU.States provider path. The result labels equal the command labels, so responses are
 * looked up under the same key the command was sent with.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System.Collections.Generic;

    internal class PerCoreStatesProvider : PerCoreProviderBase
    {
        public static Dictionary<CommonDefinitions.PerCoreFeature, string> supportedFeatures = new Dictionary<CommonDefinitions.PerCoreFeature, string>()
        {
            {CommonDefinitions.PerCoreFeature.TargetPstateValue, "TargetPstateValue"},
        };

        public PerCoreStatesProvider(CommonDefinitions.PerCoreFeature feature) : base(feature) { }

        /// <summary>
        /// Looking up a feature that is not in supportedFeatures throws KeyNotFoundException.
        /// </summary>
        public override string FeatureName { get { return supportedFeatures[Feature]; } }
        /// <summary>
        /// FeatureLabel keeps its empty default, so the builders add no feature-name field to these
        /// commands.
        /// </summary>
        public override string SetCommandLabel { get { return "SetCoresPState"; } }
        public override string GetCommandLabel { get { return "GetCoresPState"; } }
        public override string SetResultLabel { get { return "SetCoresPState"; } }
        public override string GetResultLabel { get { return "GetCoresPState"; } }
        public override string ProviderPath { get { return "Platform.CPU.States"; } }
        public override string SetCommandJsonString { get { return setCoresPStateString; } }
        public override string GetCommandJsonString { get { return getCoresPStateString; } }

        /// <summary>
        /// The builder replaces the placeholder AffinityData entries wholesale, so only the outer
        /// key has to match GetCommandLabel.
        /// </summary>
        static string getCoresPStateString = @"
            {
                ""GetCoresPState"": {
                  ""AffinityData"": [
                    {
                      ""Group"" : 0,
                      ""AffinityMask"" : 0
                    }
                  ]
                }
            }
        ";

        static string setCoresPStateString = @"
            {
                ""SetCoresPState"": {
                    ""AffinityData"": [
                        {""Group"" : 0,
                        ""AffinityMask"" : 0,
                        ""Data"": 0}
                    ]
                }
            }
        ";
    }
}
