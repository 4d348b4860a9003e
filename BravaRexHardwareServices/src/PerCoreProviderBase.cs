/*
 * Builds the JSON commands that read or write a per-core feature on chosen cores, and interprets
 * the JSON responses. Subclasses supply the feature's labels and a command template through
 * virtual string properties. The base parses the template, fills in the feature name and replaces
 * the AffinityData array with one entry per group/mask pair. Responses are checked for a Success
 * flag under the result label. Each value read is bounded by a per-feature table, and anything
 * larger is replaced by 0. The factory picks the subclass whose supportedFeatures table lists the
 * requested feature.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;

    public class PerCoreProviderBase
    {
        public PerCoreProviderBase(CommonDefinitions.PerCoreFeature feature)
        {
            _feature = feature;
        }

        /// <summary>
        /// Features missing from the map get no limit, as those listed with ulong.MaxValue.
        /// </summary>
        private ulong GetMaxValidValue()
        {
            ulong maxValue = ulong.MaxValue;

            if (maxValidValuesMap.ContainsKey(_feature))
            {
                maxValue = maxValidValuesMap[_feature];
            }

            return maxValue;
        }

        public JObject GetPerCoreGetCommandJsonObject(Dictionary<uint, ulong> groupAffinityInfo)
        {
            JArray affinityJsonArray = new JArray();
            JObject affinityJsonObject = new JObject();
            JObject coresCommandJson = new JObject();

            // Without a get template the method returns an empty object. Example:
            // groupAffinityInfo {0: 0xF, 1: 0x3} gives AffinityData [{Group 0, AffinityMask 15},
            // {Group 1, AffinityMask 3}].
            if (false == string.IsNullOrEmpty(this.GetCommandJsonString))
            {
                coresCommandJson = JObject.Parse(this.GetCommandJsonString);
                if (false == string.IsNullOrEmpty(this.FeatureLabel))
                {
                    coresCommandJson[this.GetCommandLabel][this.FeatureLabel] = this.FeatureName;
                }

                foreach (var core in groupAffinityInfo)
                {
                    affinityJsonObject["Group"] = core.Key;
                    affinityJsonObject["AffinityMask"] = core.Value;

                    // One scratch object is reused for every entry, so each entry added is a deep
                    // copy. Without the copy, later assignments would change entries already in
                    // the array.
                    affinityJsonArray.Add(affinityJsonObject.DeepClone());
                }

                // This replaces the template's placeholder AffinityData array, so only the
                // caller's groups are sent.
                coresCommandJson[this.GetCommandLabel]["AffinityData"] = affinityJsonArray;
            }

            return coresCommandJson;
        }

        public JObject GetPerCoreSetCommandJsonObject(Dictionary<uint, Dictionary<ulong, ulong>> groupAffinityDataInfo)
        {
            JArray affinityJsonArray = new JArray();
            JObject affinityJsonObject = new JObject();
            JObject coresCommandJson = new JObject();

            if (false == string.IsNullOrEmpty(this.SetCommandJsonString))
            {
                coresCommandJson = JObject.Parse(this.SetCommandJsonString);
                if (false == string.IsNullOrEmpty(this.FeatureLabel))
                {
                    coresCommandJson[this.SetCommandLabel][this.FeatureLabel] = this.FeatureName;
                }


                foreach (var core in groupAffinityDataInfo)
                {
                    affinityJsonObject["Group"] = core.Key;


                    var pcDictionary = core.Value;
                    // A group can hold several masks, each with its own data, and each mask
                    // becomes its own entry. Example: {0: {0x1: 10, 0x2: 20}} gives two entries
                    // for group 0, with Data 10 and Data 20.
                    foreach (var ac in pcDictionary)
                    {
                        affinityJsonObject["AffinityMask"] = ac.Key;
                        affinityJsonObject["Data"] = ac.Value;
                        affinityJsonArray.Add(affinityJsonObject.DeepClone());
                    }
                }

                coresCommandJson[this.SetCommandLabel]["AffinityData"] = affinityJsonArray;
            }

            return coresCommandJson;
        }

        public virtual ulong MaxValidValue
        {
            get
            {
                return GetMaxValidValue();
            }
        }

        public bool IsSuccessful(JObject response, bool isGet)
        {
            // Returns false when the response, the chosen result label or its Success field is
            // missing. bool.Parse throws FormatException if Success holds text that is not a
            // boolean.
            var label = isGet ? GetResultLabel : SetResultLabel;

            return response != null
                && response[label] != null
                && response[label]["Success"] != null
                && bool.Parse(response[label]["Success"].ToString());
        }

        public virtual ulong[] GetResponseData(JObject response, uint coreCount)
        {
            // The result always has coreCount entries, all 0 until filled. Values past coreCount
            // are ignored, and cores without a value stay 0. Example: coreCount 4 and Values [10,
            // 300, 20] for a core ratio with limit 0xFF give [10, 0, 20, 0], with an error logged
            // for core 1.
            ulong[] result = new ulong[coreCount];

            if (response != null
                && response[GetResultLabel] != null
                && response[GetResultLabel]["Values"] != null
                && !string.IsNullOrEmpty(response[GetResultLabel]["Values"].ToString()))
            {
                JArray values = JArray.Parse(response[GetResultLabel]["Values"].ToString());

                for (int i = 0; i < values.Count && i < (long)coreCount; i++)
                {
                    // ulong.Parse throws on a value that is negative or not a number, so one bad
                    // entry fails the whole call.
                    var currentCoreData = ulong.Parse(values[i].ToString());
                    if (currentCoreData > MaxValidValue)
                    {
                        result[i] = 0x0;
                        Log.LogError($"Per core GET {FeatureName} returned invalid value {currentCoreData} for core {i}. Returning 0 instead.");
                    }
                    else
                    {
                        result[i] = currentCoreData;
                    }
                }
            }

            return result;
        }

        public string GetErrorMessage(JObject response)
        {
            // Only the set result label is examined, so this applies to set responses, and a
            // missing ErrorMessage yields an empty string.
            string errorMessage = "";

            if (response[SetResultLabel] != null &&
                response[SetResultLabel]["ErrorMessage"] != null)
            {
                errorMessage = response[SetResultLabel]["ErrorMessage"].ToString();
            }
            return errorMessage;
        }

        public CommonDefinitions.PerCoreFeature Feature
        {
            get
            {
                return _feature;
            }

        }

        /// <summary>
        /// With these empty defaults, the command builders return an empty object and skip the
        /// feature field unless a subclass overrides them.
        /// </summary>
        public virtual string FeatureName { get { return ""; } }
        public virtual string FeatureLabel { get { return ""; } }
        public virtual string SetCommandLabel { get { return ""; } }
        public virtual string GetCommandLabel { get { return ""; } }
        public virtual string SetResultLabel { get { return ""; } }
        public virtual string GetResultLabel { get { return ""; } }
        public virtual string ProviderPath { get { return ""; } }
        public virtual string SetCommandJsonString { get { return ""; } }
        public virtual string GetCommandJsonString { get { return ""; } }

        private CommonDefinitions.PerCoreFeature _feature;
        /// <summary>
        /// GetResponseData applies these upper bounds to each value read back. A value equal to its
        /// bound is still accepted, because only larger values are replaced.
        /// </summary>
        readonly Dictionary<CommonDefinitions.PerCoreFeature, ulong> maxValidValuesMap = new Dictionary<CommonDefinitions.PerCoreFeature, ulong>()
            {
                { CommonDefinitions.PerCoreFeature.PCore_CoreRatio, 0xFF },
                { CommonDefinitions.PerCoreFeature.ECore_CoreRatio, 0xFF },
                { CommonDefinitions.PerCoreFeature.PCore_ComputeOffset, 0x6000 },
                { CommonDefinitions.PerCoreFeature.ECore_ComputeOffset, 0x7800 },
                { CommonDefinitions.PerCoreFeature.TargetPstateValue, 0x7F },
                { CommonDefinitions.PerCoreFeature.PCore_FrequencyLimit, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.ECore_FrequencyLimit, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.PCore_PL1PL2Limit, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.ECore_PL1PL2Limit, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.C8C9Limits, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.PCore_IccMax, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.PackageTDP, ulong.MaxValue },
                { CommonDefinitions.PerCoreFeature.Temperature, 4732 }
            };
    }

    public class PerCoreProviderFactory
    {
        public PerCoreProviderFactory()
        {
        }

        public PerCoreProviderBase Make(CommonDefinitions.PerCoreFeature feature)
        {
            // Providers are tried in this order, and the first whose supportedFeatures table lists
            // the feature wins. A feature found in no table throws NotImplementedException.
            if (PerCoreThermalProvider.supportedFeatures.ContainsKey(feature))
            {
                return new PerCoreThermalProvider(feature);
            }
            else if (PerCoreOverclockingProvider.supportedFeatures.ContainsKey(feature))
            {
                return new PerCoreOverclockingProvider(feature);
            }
            else if (PerCoreStatesProvider.supportedFeatures.ContainsKey(feature))
            {
                return new PerCoreStatesProvider(feature);
            }
            else if (PerCoreCounterProvider.supportedFeatures.ContainsKey(feature))
            {
                return new PerCoreCounterProvider(feature);
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }
}
