/*
 * Reads per-core temperatures and turns the raw readings into Celsius. Only a get command is
 * defined, so the inherited set builder returns an empty object for this provider.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    public class PerCoreThermalProvider : PerCoreProviderBase
    {
        public static Dictionary<CommonDefinitions.PerCoreFeature, string> supportedFeatures = new Dictionary<CommonDefinitions.PerCoreFeature, string>()
        {
            {CommonDefinitions.PerCoreFeature.Temperature, "Temperature"},
        };

        public PerCoreThermalProvider(CommonDefinitions.PerCoreFeature feature) : base(feature) { }

        /// <summary>
        /// By this point the base call has already replaced readings above the Temperature bound of
        /// 4732 with 0. A 0 here may therefore be a missing, out-of-range or actual zero reading,
        /// and it stays 0 without a second log.
        /// </summary>
        public override ulong[] GetResponseData(JObject response, uint coreCount)
        {
            ulong[] result = new ulong[coreCount];
            ulong[] actualResult = base.GetResponseData(response, coreCount);

            for (int i = 0; i < actualResult.Count() && i < (long)coreCount; i++)
            {
                // Example: raw readings [3000, 1000, 0] give [3000 converted to Celsius, 0 with an
                // error logged for core 1, 0].
                if (actualResult[i] == 0x0)
                {
                    result[i] = 0x0;
                }
                else if (actualResult[i] < 2732) //values under 0c are invalid, so we clamp the value to 0 for clarity purposes
                {
                    result[i] = 0x0;
                    Log.LogError($"Per core GET {FeatureName} returned invalid value {actualResult[i]} for core {i}. Returning 0 instead.");
                }
                else
                {
                    // Readings from 2732 up to the bound are converted with
                    // FromDeciKelvinToCelsius, and the result is cast back into the ulong array.
                    result[i] = (ulong)CommonDefinitions.FromDeciKelvinToCelsius((uint)actualResult[i]);
                }
           }
            return result;
        }

        public override string FeatureName { get { return supportedFeatures[Feature]; } }
        public override string GetCommandLabel { get { return "GetCoresTemperature"; } }
        public override string GetResultLabel { get { return "GetCoresTemperature"; } }

        public override string ProviderPath { get { return "Platform.CPU.Thermal"; } }
        public override string GetCommandJsonString { get { return getCoresTemperatureString; } }

        protected static string getCoresTemperatureString = @"
            {
                ""GetCoresTemperature"": {
                  ""AffinityData"": [
                    {
                      ""Group"" : 0,
                      ""AffinityMask"" : 0
                    }
                  ]
                }
            }
        ";
    }
}
