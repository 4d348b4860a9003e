/*
 * Wraps a JSON-based IPF client to read and write platform values, run per-core and overclocking
 * mailbox commands, read memory module SPD bytes, write XMP profile bytes, and park or unpark
 * cores. The constructor creates the client only when registry injection reports success, then
 * checks the installed version and reads the provider version and core count, recording the
 * outcome in IpfStatus. Most reads and commands resend in a loop of up to 100 attempts, 500 ms
 * apart, for as long as TimeoutController.DoRetries stays true. The JSON request templates are
 * instance fields that each call rewrites before sending, so all calls on one instance share them.
 * CoreCount, read at startup, sizes the default per-core result arrays, and the affinity helpers
 * turn core lists into the group-to-mask dictionaries those commands take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using Newtonsoft.Json.Linq;



namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Value reads through GetIpfValue and GetIpfNode throw DriverAccessException when they give
    /// up. The per-core, mailbox and core parking methods instead catch failures inside their
    /// send-and-retry block and report them through IsSuccessful on the returned object.
    /// </summary>
    public class IpfService : IIpfService
    {
        /// <summary>
        /// Assigned only in the constructor's success branch. It stays null when injection did not
        /// succeed or the client constructor threw, and LogLastIpfErrors checks for that case
        /// before using it.
        /// </summary>
        private Ipf.ClientApiJson _ipf;
        /// <summary>
        /// Compared with System.Version, which orders each dotted part numerically. For example, an
        /// installed 2.2.9999.50 is rejected because 9999 &lt; 10200, even though a plain string
        /// comparison would rank it higher.
        /// </summary>
        private static string _minSupportedVersion = "2.2.10200.11";
        /// <summary>
        /// The count includes the first attempt, so a retry loop makes at most 100 calls and sleeps
        /// at most 99 times, about 49.5 seconds at RETRY_INTERVAL_MS.
        /// </summary>
        private const int MAX_NUMBER_ITERATIONS = 100;
        private const int RETRY_INTERVAL_MS = 500; //1/2 second      
        /// <summary>
        /// Created only after the version check passes. When initialization fails or the version is
        /// rejected, it stays null.
        /// </summary>
        private PerCoreProviderFactory _perCoreProviderFactory;

        /// <summary>
        /// Parsed into a JObject and passed to the client constructor. It names the one local
        /// provider DLL the client loads.
        /// </summary>
        private const string IPF_CONFIG = @"
        {
            ""schema_type"": ""provider_config"",
            ""schema_revision"": 1,
            ""body"": {
                ""local_providers"": [
                    ""XtuProvider.dll""
                ]
            }
        }";

        /// <summary>
        /// Each of these names must match the top-level key of its request template below, because
        /// the reply is read under the same key.
        /// </summary>
        private const string GET_MEMORY_MODULE_INFORMATION_NAME = "GetMemoryModuleInformation";

        private const string READ_SPD_BYTES_NAME = "ReadSpdBytes";

        private const string SET_XMP_PROFILE_BYTES_NAME = "SetXmpProfile";

        /// <summary>
        /// Maps each action key to the FeatureName string sent in a CoreParkAction request.
        /// GetCoreParkingStatus always uses the QueryCoreStates entry, while SetCoreParkingStatus
        /// looks up the caller's key. Looking up a key missing from this map makes the indexer
        /// throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<CommonDefinitions.CoreActionsKey, string> CoreActions = new Dictionary<CommonDefinitions.CoreActionsKey, string>
        {
            { CommonDefinitions.CoreActionsKey.ParkCores, "ParkCores" },
            { CommonDefinitions.CoreActionsKey.UnparkCores, "UnparkCores" },
            { CommonDefinitions.CoreActionsKey.QueryCoreStates, "CoreParkStatus" }
        };

        /// <summary>
        /// Set only on the constructor's success path, before the version check, which reads it.
        /// </summary>
        public string MinSupportedIpfVersion { get; private set; }
        /// <summary>
        /// Filled by IsIpfVersionValid from the reported product_version. It stays null if that
        /// field is absent.
        /// </summary>
        public string InstalledIpfVersion { get; private set; }
        public string ProviderVersion { get; private set; }
        /// <summary>
        /// Stays 0 unless the version check passes. In that case the per-core, mailbox and core
        /// parking result arrays are empty.
        /// </summary>
        public uint CoreCount { get; private set; }
        /// <summary>
        /// Set by the constructor, and later changed to IPF_ERROR by GetIpfValue or GetIpfNode
        /// whenever a read gives up.
        /// </summary>
        public IpfConnectionStatus IpfStatus { get; private set; }

        private String _nullOverride = "";
        /// <summary>
        /// Shared request body for GetMailboxValue and SetMailboxValue. Both methods overwrite
        /// version, cmd, param1, param2 and the whole ocmb_affinity_data array before sending, so
        /// the placeholder entry here is replaced on each call.
        /// </summary>
        private JObject ocmbActionV1 = JObject.Parse(@"
            {
                ""MailboxAction"": {
                    ""version"" : 1,
                    ""cmd"" : 0x00,
                    ""param1"" : 0,
                    ""param2"" : 0,
                    ""ocmb_affinity_data"" : [
                        {""group"" : 0,
                        ""affinity_mask"" : 0,
                        ""data"" : 0}
                    ]
                }
            }
        ");

        /// <summary>
        /// Sent unchanged. GetMemoryModuleInformation needs no arguments.
        /// </summary>
        private JObject GET_MEMORY_MODULE_INFORMATION_JSON = JObject.Parse(@"
            {
                ""GetMemoryModuleInformation"": {
                }
            }
        ");

        /// <summary>
        /// ReadSpdBytes overwrites slot, start_byte and read_count on each call. Values from the
        /// previous call stay in this object until then.
        /// </summary>
        private JObject READ_SPD_BYTES_JSON = JObject.Parse(@"
            {
                ""ReadSpdBytes"": {
                    ""slot"": 0,
                    ""start_byte"": 0,
                    ""read_count"": 0
                }
            }");

        /// <summary>
        /// SetXmpBytes overwrites all three fields on each call.
        /// </summary>
        private JObject SET_XMP_PROFILE_BYTES_JSON = JObject.Parse(@"
            {
                ""SetXmpProfile"": {
                    ""slot"": 0,
                    ""profile"": 0,
                    ""profile_bytes"" : [] 
                }
            }");

        /// <summary>
        /// Both core parking methods replace the whole CoreParkAction object before sending, so
        /// only the outer key here reaches a request.
        /// </summary>
        private JObject CORE_PARK_ACTION_JSON = JObject.Parse(@"
            {
                ""CoreParkAction"": {
                    ""version"": 0,
                    ""core_count"": 0,
                    ""core_parking_info"": [
                       {""hgs_index"": 0,
                        ""class_type"": 0}
                    ]
                }           
            }
        ");

        /// <summary>
        /// The injection status picks one of three outcomes. Success creates the client and checks
        /// it. RequiresReboot sets IPF_REQUIRES_REBOOT. Any other status sets IPF_NOT_RUNNING. Only
        /// the Success branch assigns _ipf.
        /// </summary>
        public IpfService(IRegistryAbstraction registry, IIpfRegistryInjection ipfRegistryInjection)
        {
            _nullOverride = registry.IpfNullOverride;
            if (_ipf is null)
            {
                if (ipfRegistryInjection.Status == IpfRegistryInjectionStatus.Success)
                {
                    try
                    {
                        Log.LogInformation("Initializing IPF ...");

                        // Client construction and the reads below may throw. An IpfException maps
                        // to IPF_NOT_RUNNING, and any other exception maps to IPF_ERROR.
                        var json_config = JObject.Parse(IPF_CONFIG);
                        _ipf = new Ipf.ClientApiJson(json_config);
                        // This must be assigned before IsIpfVersionValid runs, because that method
                        // compares against the property rather than against the static field.
                        MinSupportedIpfVersion = _minSupportedVersion;
                        // Marked ready before the version check; an incompatible version
                        // overwrites this with IPF_UNSUPPORTED_VERSION.
                        IpfStatus = IpfConnectionStatus.IPF_CONNECTION_OK;

                        Log.LogInformation("IPF has been initialized");

                        // Provider version and core count are read only for a supported version.
                        // Otherwise CoreCount stays 0 and the per-core factory stays null.
                        if (IsIpfVersionValid())
                        {
                            // Read with retries through GetStringValue. If the read finally fails,
                            // it throws DriverAccessException into the generic catch below, which
                            // sets IPF_ERROR.
                            ProviderVersion = GetStringValue("Platform.SOC.Overclocking.Version");
                            Log.LogImportant("XTU Provider version: " + ProviderVersion);

                            // CoreCount is used later to size the result arrays of the per-core,
                            // mailbox and core parking methods.
                            CoreCount = GetUintValue("Platform.SOC.Info.CoreCount");
                            Log.LogInformation($"Core Count: {CoreCount}");
                            _perCoreProviderFactory = new PerCoreProviderFactory();
                        }
                        else
                        {
                            // Overwrites the IPF_CONNECTION_OK set above. InstalledIpfVersion is
                            // null here if the version field was missing, and string concatenation
                            // logs it as empty.
                            IpfStatus = IpfConnectionStatus.IPF_UNSUPPORTED_VERSION;
                            Log.LogError("IPF version unsupported, Expected: " + MinSupportedIpfVersion + ", Actual: " + InstalledIpfVersion);
                        }
                    }
                    catch (Ipf.IpfException ipfEx)
                    {
                        
                        Log.LogError($"IPF error code: {ipfEx.error}. IPF Exception Message: {ipfEx.Message}");
                        IpfStatus = IpfConnectionStatus.IPF_NOT_RUNNING;
                        // If the client constructor itself threw, _ipf is still null, and this
                        // call only logs that the instance is null.
                        LogLastIpfErrors();
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex.Message);
                        IpfStatus = IpfConnectionStatus.IPF_ERROR;
                        LogLastIpfErrors();
                    }
                }
                else if (ipfRegistryInjection.Status == IpfRegistryInjectionStatus.RequiresReboot)
                {
                    Log.LogError("Failed to restart IPF server. System reboot is required.");
                    IpfStatus = IpfConnectionStatus.IPF_REQUIRES_REBOOT;
                }
                else
                {
                    Log.LogError("Failed to activate XTU in IPF");
                    IpfStatus = IpfConnectionStatus.IPF_NOT_RUNNING;
                }
            }
        }

        /// <summary>
        /// Asks the framework for its recorded errors and logs each entry of ExceptionList. Any
        /// failure, including a reply without ExceptionList (a null in the foreach), is caught and
        /// reduced to one log line, so this never throws to the constructor.
        /// </summary>
        private void LogLastIpfErrors()
        {
            if (_ipf is not null)
            {
                try
                {
                    var args = new JObject();
                    args["GetLastError"] = 10;

                    var response = _ipf.ExecuteCommand("Framework.GetLastError", args);

                    foreach (JToken errorMessage in response["ExceptionList"])
                    {
                        Log.LogError($"IPF error: {errorMessage}");
                    }

                }
                catch
                {
                    Log.LogError("Failed to retrieve IPF errors");
                }
            }
            else
            {
                Log.LogError("Instance of the IPF-EF client API null");
            }
        }

        /// <summary>
        /// Reads body.product_version from the client properties and stores it in
        /// InstalledIpfVersion. It returns true only when that version is at least
        /// MinSupportedIpfVersion. A missing field, an unparsable version string, or any exception
        /// from the client gives false. Calling it again overwrites InstalledIpfVersion.
        /// </summary>
        public bool IsIpfVersionValid()
        {
            var validVersion = false;

            try
            {
                var properties = _ipf.GetProperties("");
                var body = properties["body"];
                var version = body?["product_version"];
                if (version != null)
                {
                    InstalledIpfVersion = version.ToString();
                    Log.LogImportant("Detected IPF version installed: " + InstalledIpfVersion);

                    // System.Version accepts two to four numeric parts; any other text throws and
                    // is caught below. A two-part value such as 2.2 compares lower than
                    // 2.2.10200.11 because its missing build number counts as less.
                    var v1 = new Version(InstalledIpfVersion);
                    var v2 = new Version(MinSupportedIpfVersion);
                    if (v1 >= v2)
                    {
                        Log.LogInformation($"Current IPF version installed is valid: {v1}. Min supported IPF version: {v2}");
                        validVersion = true;
                    }
                    else
                    {
                        Log.LogError($"Current IPF version installed is not valid: {v1}. Please upgrade IPF to version: {v2} or newer");
                        validVersion = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.Message);
            }

            return validVersion;
        }

        /// <summary>
        /// GetIpfValue throws DriverAccessException rather than returning null when it gives up, so
        /// callers see failures as exceptions, not as the empty default.
        /// </summary>
        public string GetStringValue(string path, bool doRetries = true)
        {
            string value = string.Empty;

            var rawValue = GetIpfValue(path, doRetries);
            if (rawValue is not null)
            {
                value = rawValue.ToString();
            }

            return value;
        }


        /// <summary>
        /// bool.Parse is case-insensitive, so a boolean token whose text is True or False parses.
        /// Any other text throws FormatException outside GetIpfValue's wrapping.
        /// </summary>
        public bool GetBoolValue(string path, bool doRetries = true)
        {
            bool value = false;

            var rawValue = GetIpfValue(path, doRetries);
            if (rawValue is not null)
            {
                value = bool.Parse(rawValue.ToString());
            }

            return value;
        }

        /// <summary>
        /// Fetches the node with GetIpfNode's retries and converts its properties to strings. A
        /// node that is an array or a plain value fails the JObject cast with InvalidCastException.
        /// </summary>
        public Dictionary<string, string> GetDictionaryData(string path)
        {
            Dictionary<string, string> value = new Dictionary<string, string>();
            JObject Dictionary = (JObject)GetIpfNode(path);
            value = Dictionary.ToObject<Dictionary<string, string>>();
            return value;
        }

        /// <summary>
        /// Unlike GetIpfValue, this always retries and has no doRetries switch. An exception from
        /// GetNode on any attempt ends the loop at once, and that exception is wrapped in
        /// DriverAccessException.
        /// </summary>
        public JToken GetIpfNode(string path)
        {
            JToken value = null;

            try
            {
                int tries_IPF = 1;
                value = _ipf.GetNode(path);

                // DoRetries is checked before each retry, so clearing it elsewhere stops the loop
                // after the current sleep-and-read.
                while ((value is null) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                {
                    Log.LogError($"{path} is null, trying again. Tries so far: { tries_IPF }");
                    tries_IPF++;
                    System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                    value = _ipf.GetNode(path);
                }

                if ((value is null))
                {
                    Log.LogError($"{path} is null, number of tries attempted and failed: { tries_IPF }");
                    // A null result marks the whole connection as faulted. The exception thrown
                    // next is caught just below and becomes the inner exception of a
                    // DriverAccessException.
                    IpfStatus = IpfConnectionStatus.IPF_ERROR;
                    throw new Exception("Unable to get value from IPF, max number of tries attempted.");
                }

                Log.LogInformation($"Succeeded in getting {path}.Tries so far: { tries_IPF }");
            }
            catch (Exception ipfEx)
            {
                Log.LogError(ipfEx.Message);
                throw new DriverAccessException("Exception while trying to get value of " + path + " from IPF", ipfEx);
            }
            return value;
        }

        /// <summary>
        /// uint.Parse rejects negative or fractional text. For example, -1 throws OverflowException
        /// and 3.5 throws FormatException, and neither is wrapped in DriverAccessException.
        /// </summary>
        public uint GetUintValue(string path, bool doRetries = true)
        {
            uint value = 0;

            var rawValue = GetIpfValue(path, doRetries);
            if (rawValue is not null)
            {
                value = uint.Parse(rawValue.ToString());
            }

            return value;
        }

        /// <summary>
        /// Passes the unsigned raw reading to CommonDefinitions.FromDeciKelvinToCelsius. Retry and
        /// failure behaviour are the same as in GetUintValue.
        /// </summary>
        public decimal GetTemperatureValue(string path, bool doRetries = true)
        {
            return CommonDefinitions.FromDeciKelvinToCelsius(GetUintValue(path, doRetries));
        }

        /// <summary>
        /// Same path as GetUintValue but parses a signed int, so negative readings are accepted
        /// while values outside the int range throw OverflowException.
        /// </summary>
        public int GetIntValue(string path, bool doRetries = true)
        {
            int value = 0;

            var rawValue = GetIpfValue(path, doRetries);
            if (rawValue is not null)
            {
                value = int.Parse(rawValue.ToString());
            }

            return value;
        }

        /// <summary>
        /// Same path as GetUintValue with a 64-bit unsigned parse, for readings too large for uint.
        /// </summary>
        public ulong GetUlongValue(string path, bool doRetries = true)
        {
            ulong value = 0;

            var rawValue = GetIpfValue(path, doRetries);
            if (rawValue is not null)
            {
                value = ulong.Parse(rawValue.ToString());
            }

            return value;
        }

        /// <summary>
        /// An exception on the first read is swallowed without logging, while exceptions on retries
        /// are logged as warnings. With doRetries false, one null or throwing read fails at once.
        /// For example, if the first two reads return null and the third returns 5, the call
        /// returns 5 and logs "Tries so far: 3".
        /// </summary>
        private JToken GetIpfValue(string path, bool doRetries)
        {
            JToken value = null;

            try
            {
                // Counts attempts including the first, so the final log reports total reads made.
                int tries_IPF = 1;

                try
                {
                    value = GetIpfValueWithOverride(path);
                }
                catch (Exception)
                {
                    // ignore
                }

                if (doRetries)
                {
                    // Each retry resets value to null when its read throws, so only a real
                    // non-null result ends the loop early.
                    while (value is null && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                    {
                        Log.LogWarning($"{path} is null, trying again. Tries so far: { tries_IPF }");
                        tries_IPF++;
                        System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                        try
                        {
                            value = GetIpfValueWithOverride(path);
                        }
                        catch (Exception ex)
                        {
                            Log.LogWarning(ex.Message);
                            value = null;
                        }
                    }
                }

                // Reaching here with null marks the whole connection as faulted, not just this
                // path, so later callers see IPF_ERROR in IpfStatus.
                if (value is null)
                {
                    Log.LogError($"{path} is null, number of tries attempted and failed: { tries_IPF }");
                    IpfStatus = IpfConnectionStatus.IPF_ERROR;
                    throw new Exception("Unable to get value from IPF, max number of tries attempted.");
                }

                Log.LogInformation($"Succeeded in getting {path}.Tries so far: { tries_IPF }");
            }
            catch (Exception ipfFatalEx)
            {
                Log.LogError(ipfFatalEx.Message);
                throw new DriverAccessException("Exception while trying to get value of " + path + " from IPF", ipfFatalEx);
            }
            return value;
        }

        /// <summary>
        /// Single read call used by both the first attempt and the retries in GetIpfValue.
        /// </summary>
        private JToken GetIpfValueWithOverride(string path)
        {
            return _ipf.GetValue(path);
        }

        /// <summary>
        /// These SetValue overloads write straight through to the client, with no retry and no
        /// change to IpfStatus. Any exception from the client reaches the caller unwrapped.
        /// </summary>
        public void SetValue(string path, long value)
        {
            _ipf.SetValue(path, value);
        }

        public void SetValue(string path, ulong value)
        {
            _ipf.SetValue(path, value);
        }

        public void SetValue(string path, bool value)
        {
            _ipf.SetValue(path, value);
        }

        public void SetValue(string path, double value)
        {
            _ipf.SetValue(path, value);
        }

        public void SetValue(string path, string value)
        {
            _ipf.SetValue(path, value);
        }

        /// <summary>
        /// The feature's provider builds the payload and judges each reply. On success, Data is
        /// replaced by the provider's parsed values. Any exception inside the try, including one
        /// from ExecuteCommand, is logged as critical, and the caller gets IsSuccessful false with
        /// a zero-filled array of CoreCount entries.
        /// </summary>
        public IpfPerCoreResponse GetPerCoreValues(CommonDefinitions.PerCoreFeature feature, Dictionary<uint, ulong> groupAffinityInfo, bool doRetries = true)
        {
            var response = new IpfPerCoreResponse()
            {
                IsSuccessful = false,
                Data = new ulong[CoreCount]
            };

            // Building the provider and payload happens outside the try, so exceptions raised here
            // reach the caller instead of the critical log.
            var provider = _perCoreProviderFactory.Make(feature);
            var payload = provider.GetPerCoreGetCommandJsonObject(groupAffinityInfo);

            try
            {
                var jsonResponse = _ipf.ExecuteCommand(provider.ProviderPath, payload);
                int tries_IPF = 1;

                if (doRetries)
                {
                    // The GET path passes true as the provider's second argument, and
                    // SetPerCoreValues passes false. The same payload object is resent on each
                    // retry.
                    while (!provider.IsSuccessful(jsonResponse, true) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                    {
                        Log.LogError($"Per core GET {feature} command failed, trying again. Tries so far: {tries_IPF}");
                        tries_IPF++;
                        System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                        jsonResponse = _ipf.ExecuteCommand(provider.ProviderPath, payload);
                    }
                }

                if (!provider.IsSuccessful(jsonResponse, true))
                {
                    Log.LogError($"Per core GET {feature} command failed, number of tries attempted and failed: {tries_IPF}");
                    throw new Exception("Unable to get value from IPF, max number of tries attempted.");
                }

                response.IsSuccessful = true;
                // CoreCount is passed so the provider can size or bound the data it returns.
                response.Data = provider.GetResponseData(jsonResponse, CoreCount);
            }
            catch (Exception ipfFatalEx)
            {
                Log.LogCritical(ipfFatalEx);
            }

            return response;
        }

        /// <summary>
        /// Mirrors GetPerCoreValues for writes. On success only IsSuccessful changes, and Data
        /// stays all zeros because a write reply is not parsed for values.
        /// </summary>
        public IpfPerCoreResponse SetPerCoreValues(CommonDefinitions.PerCoreFeature feature, Dictionary<uint, Dictionary<ulong, ulong>> groupAffinityDataInfo, bool doRetries = true)
        {
            var response = new IpfPerCoreResponse()
            {
                IsSuccessful = false,
                Data = new ulong[CoreCount]
            };

            var provider = _perCoreProviderFactory.Make(feature);
            var payload = provider.GetPerCoreSetCommandJsonObject(groupAffinityDataInfo);

            try
            {
                var jsonResponse = _ipf.ExecuteCommand(provider.ProviderPath, payload);
                int tries_IPF = 1;

                if (doRetries)
                {
                    while (!provider.IsSuccessful(jsonResponse, false) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                    {
                        Log.LogError($"Per core SET {feature} command failed, trying again. Tries so far: {tries_IPF}");
                        tries_IPF++;
                        System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                        jsonResponse = _ipf.ExecuteCommand(provider.ProviderPath, payload);
                    }
                }

                if (!provider.IsSuccessful(jsonResponse, false))
                {
                    Log.LogError($"Per core SET {feature} command failed, number of tries attempted and failed: {tries_IPF}");
                    throw new Exception("Unable to set value with IPF, max number of tries attempted.");
                }

                response.IsSuccessful = true;
            }
            catch (Exception ipfFatalEx)
            {
                Log.LogCritical(ipfFatalEx);
            }

            return response;
        }

        /// <summary>
        /// Builds one mailbox request on the shared ocmbActionV1 template with one affinity entry
        /// per group, retries until success is true, then copies each reply entry's data and
        /// completion code into Response by position. Any failure inside the try is logged as
        /// critical and returns IsSuccessful false.
        /// </summary>
        public IpfOcMailboxResponse GetMailboxValue(uint cmd, uint param1, uint param2, Dictionary<uint, ulong> groupAffinityInfo, bool doRetries = true)
        {
            var response = new IpfOcMailboxResponse()
            {
                IsSuccessful = false,
                Response = new DataCompletionCode[CoreCount]
            };

            ocmbActionV1["MailboxAction"]["version"] = 1;
            ocmbActionV1["MailboxAction"]["cmd"] = cmd;
            ocmbActionV1["MailboxAction"]["param1"] = param1;
            ocmbActionV1["MailboxAction"]["param2"] = param2;

            var group_affinity_data = new JArray();

            // Each dictionary entry becomes one request entry. For example, {0: 6, 1: 1}, from
            // cores 1, 2 and 64, sends two entries, and {0: 0} sends one entry with mask 0.
            foreach (KeyValuePair<uint, ulong> pair in groupAffinityInfo)
            {
                var entry = new JObject();
                entry["group"] = pair.Key;
                entry["affinity_mask"] = pair.Value;
                entry["data"] = 0; // Per X spec, this will be the 0 for reads
                group_affinity_data.Add(entry);
            }

            ocmbActionV1["MailboxAction"]["ocmb_affinity_data"] = group_affinity_data;

            try
            {
                var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", ocmbActionV1);

                int tries_IPF = 1;

                if (doRetries)
                {
                    // A retry happens when the reply is null, lacks MailboxAction or success, or
                    // has success false. If success holds text other than a boolean, bool.Parse
                    // throws and the catch below ends the call.
                    while (((jsonResponse is null) || (jsonResponse["MailboxAction"] is null) || (jsonResponse["MailboxAction"]["success"] is null) || (!bool.Parse(jsonResponse["MailboxAction"]["success"].ToString()))) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                    {
                        Log.LogError($"OCMB command failed, trying again. Tries so far: {tries_IPF}");
                        tries_IPF++;
                        System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                        jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", ocmbActionV1);
                    }
                }

                // This check does not test success for null. A missing success throws
                // NullReferenceException here, and the catch gives the same IsSuccessful false
                // outcome.
                if ((jsonResponse is null) || (jsonResponse["MailboxAction"] is null) || (!bool.Parse(jsonResponse["MailboxAction"]["success"].ToString())))
                {
                    Log.LogError($"OC_MAILBOX GET command failed, number of tries attempted and failed: {tries_IPF}");
                    throw new Exception("Unable to get value from IPF, max number of tries attempted.");
                }

                // A reply without its response list throws here, before success is reported.
                var data = JArray.Parse(jsonResponse["MailboxAction"]["response"]?.ToString() ?? string.Empty);
                // Always true at this point, because the check above throws otherwise.
                response.IsSuccessful = bool.Parse(jsonResponse["MailboxAction"]["success"].ToString());
                var returnCodes = jsonResponse["MailboxAction"]["return_code"]?.ToString() ?? string.Empty;

                if (response.IsSuccessful)
                {
                    // Reply entries fill Response in order, capped at both the reply length and
                    // CoreCount. For example, three entries with CoreCount 8 fill slots 0–2 and
                    // leave slots 3–7 at their array default.
                    for (int i = 0; i < data.Count && i < CoreCount; i++)
                    {
                        var dataAndCompletionCode = data[i];
                        var dataAndCompletionCodeStruct = new DataCompletionCode();
                        // Each reply entry must have data and completion_code fields that parse as
                        // uint. Otherwise an exception ends the call here after IsSuccessful was
                        // already set.
                        dataAndCompletionCodeStruct.Data = uint.Parse(dataAndCompletionCode["data"].ToString());
                        dataAndCompletionCodeStruct.CompletionCode = uint.Parse(dataAndCompletionCode["completion_code"].ToString());

                        response.Response[i] = dataAndCompletionCodeStruct;
                    }
                }

                LogOcmbReadResponse(cmd, param1, param2, groupAffinityInfo, response);

            }
            catch (Exception ipfFatalEx)
            {
                Log.LogCritical(ipfFatalEx);
            }

            return response;
        }

        /// <summary>
        /// Logs one line per affected core. For a group with mask 0 it logs Response[0] as "No
        /// Core". For a nonzero mask, each set bit j means core 64 × group + j. Lines with a
        /// nonzero completion code go to the error log.
        /// </summary>
        private void LogOcmbReadResponse(uint cmd, uint param1, uint param2, Dictionary<uint, ulong> groupAffinityData, IpfOcMailboxResponse responses)
        {
            foreach (uint group in groupAffinityData.Keys)
            {
                // Cores are numbered 64 per group, so group 1 starts at core 64.
                var groupOffset = (int)(64 * group);
                var affinity = groupAffinityData[group];
                if (affinity == 0)
                {
                    // No cores affinitized
                    if (responses.IsSuccessful)
                    {
                        var response = responses.Response[0];
                        var responseText = $"OC_MAILBOX GET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} No Core -- Data 0x{response.Data:X8} RC: 0x{response.CompletionCode:X2}";
                        if (response.CompletionCode != 0)
                        {
                            Log.LogError(responseText);
                        }
                        else
                        {
                            Log.LogInformation(responseText);
                        }
                    }
                    else
                    {
                        Log.LogError($"OC_MAILBOX GET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} No Core -- Failed");
                    }
                }
                else
                {
                    for (int j = 0; j < 64; j++)
                    {
                        // Shift binds tighter than &, so this tests bit j of the mask. For
                        // example, mask 5 in group 1 logs cores 64 and 66.
                        if ((affinity >> j & 1) == 1)
                        {
                            var core = groupOffset + j;
                            if (responses.IsSuccessful)
                            {
                                var response = responses.Response[core];
                                var responseText = $"OC_MAILBOX GET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} Core {core:G2} -- Data 0x{response.Data:X8} RC: 0x{response.CompletionCode:X2}";

                                if (response.CompletionCode != 0)
                                {
                                    Log.LogError(responseText);
                                }
                                else
                                {
                                    Log.LogInformation(responseText);
                                }
                            }
                            else
                            {
                                Log.LogError($"OC_MAILBOX GET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} Core {core:G2} -- Failed");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Has no doRetries parameter, so it always retries while DoRetries allows. Each group's
        /// inner dictionary maps an affinity mask to the data written to those cores. The request
        /// is built in the same shared template as GetMailboxValue and checked the same way.
        /// </summary>
        public IpfOcMailboxResponse SetMailboxValue(uint cmd, uint param1, uint param2, Dictionary<uint, Dictionary<ulong, uint>> groupAffinityDataInfo)
        {
            var response = new IpfOcMailboxResponse()
            {
                IsSuccessful = false,
                Response = new DataCompletionCode[CoreCount]
            };

            ocmbActionV1["MailboxAction"]["version"] = 1;
            ocmbActionV1["MailboxAction"]["cmd"] = cmd;
            ocmbActionV1["MailboxAction"]["param1"] = param1;
            ocmbActionV1["MailboxAction"]["param2"] = param2;

            var group_affinity_data = new JArray();

            // Each mask-to-data pair becomes its own entry, so one group can carry several masks
            // with different data. For example, {0: {6: 0x10, 8: 0x20}} sends two group 0 entries.
            foreach (KeyValuePair<uint, Dictionary<ulong, uint>> pair in groupAffinityDataInfo)
            {
                var dataToAffinityLookup = pair.Value;
                foreach (KeyValuePair<ulong, uint> dataToAffinityEntry in dataToAffinityLookup)
                {
                    var entry = new JObject();
                    entry["group"] = pair.Key;
                    entry["affinity_mask"] = dataToAffinityEntry.Key;
                    entry["data"] = dataToAffinityEntry.Value;
                    group_affinity_data.Add(entry);
                }
            }

            ocmbActionV1["MailboxAction"]["ocmb_affinity_data"] = group_affinity_data;

            try
            {
                var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", ocmbActionV1);

                int tries_IPF = 1;

                // Same success test as in GetMailboxValue. Unlike the read path, the first check
                // runs without an outer doRetries switch.
                while (((jsonResponse is null) || (jsonResponse["MailboxAction"] is null) || (jsonResponse["MailboxAction"]["success"] is null) || !bool.Parse(jsonResponse["MailboxAction"]["success"].ToString())) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                {
                    Log.LogError($"OCMB command failed, trying again. Tries so far: {tries_IPF}");
                    tries_IPF++;
                    System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                    jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", ocmbActionV1);
                }

                if ((jsonResponse is null) || (jsonResponse["MailboxAction"] is null) || !bool.Parse(jsonResponse["MailboxAction"]["success"].ToString()))
                {
                    Log.LogError($"OC_MAILBOX SET command failed, number of tries attempted and failed: {tries_IPF}");
                    throw new Exception("Unable to get value from IPF, max number of tries attempted.");
                }

                var data = JArray.Parse(jsonResponse["MailboxAction"]["response"]?.ToString() ?? string.Empty);
                response.IsSuccessful = bool.Parse(jsonResponse["MailboxAction"]["success"].ToString());
                var returnCodes = jsonResponse["MailboxAction"]["return_code"]?.ToString() ?? string.Empty;

                if (response.IsSuccessful)
                {
                    for (int i = 0; i < data.Count && i < CoreCount; i++)
                    {
                        var dataAndCompletionCode = data[i];
                        var dataAndCompletionCodeStruct = new DataCompletionCode();
                        // Write replies are read only for completion codes, so Data is set to 0 in
                        // each filled slot.
                        dataAndCompletionCodeStruct.Data = 0;
                        dataAndCompletionCodeStruct.CompletionCode = uint.Parse(dataAndCompletionCode["completion_code"].ToString());

                        response.Response[i] = dataAndCompletionCodeStruct;
                    }
                }

                LogOcmbWriteResponse(cmd, param1, param2, groupAffinityDataInfo, response);

            }
            catch (Exception ipfFatalEx)
            {
                Log.LogCritical(ipfFatalEx);
            }

            return response;
        }

        /// <summary>
        /// Same core numbering and error selection as LogOcmbReadResponse, but it logs once per
        /// mask-to-data pair and includes the data written.
        /// </summary>
        private void LogOcmbWriteResponse(uint cmd, uint param1, uint param2, Dictionary<uint, Dictionary<ulong, uint>> groupAffinityDataInfo, IpfOcMailboxResponse responses)
        {
            foreach (uint group in groupAffinityDataInfo.Keys)
            {
                var groupOffset = (int)(64 * group);
                var dataToAffinityLookup = groupAffinityDataInfo[group];
                foreach (var dataToAffinityEntry in dataToAffinityLookup)
                {
                    var affinity = dataToAffinityEntry.Key;
                    var data = dataToAffinityEntry.Value;

                    if (affinity == 0)
                    {
                        // No cores affinitized
                        if (responses.IsSuccessful)
                        {
                            var response = responses.Response[0];
                            var responseText = $"OC_MAILBOX SET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} No Core Data 0x{data:X8} -- Data 0x{response.Data:X8} RC: 0x{response.CompletionCode:X2}";
                            if (response.CompletionCode != 0)
                            {
                                Log.LogError(responseText);
                            }
                            else
                            {
                                Log.LogInformation(responseText);
                            }
                        }
                        else
                        {
                            Log.LogError($"OC_MAILBOX SET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} No Core Data 0x{data:X8} -- Failed");
                        }
                    }
                    else
                    {
                        for (int j = 0; j < 64; j++)
                        {
                            if ((affinity >> j & 1) == 1)
                            {
                                var core = groupOffset + j;
                                if (responses.IsSuccessful)
                                {
                                    var response = responses.Response[core];
                                    var responseText = $"OC_MAILBOX SET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} Core {core:G2} Data 0x{data:X8} -- Data 0x{response.Data:X8} RC: 0x{response.CompletionCode:X2}";

                                    if (response.CompletionCode != 0)
                                    {
                                        Log.LogError(responseText);
                                    }
                                    else
                                    {
                                        Log.LogInformation(responseText);
                                    }
                                }
                                else
                                {
                                    Log.LogError($"OC_MAILBOX SET 0x{cmd:X2} P1:0x{param1:X4} P2:0x{param2:X4} Core {core:G2} Data 0x{data:X8} -- Failed");
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sends the argument-free request once, with no retry and no try block, so client
        /// exceptions or missing reply fields reach the caller. A nonzero return_code only sets
        /// IsSuccessful false and leaves the other fields at their defaults.
        /// </summary>
        public MemoryModuleInformationOutput GetMemoryModuleInformation()
        {
            var output = new MemoryModuleInformationOutput();

            var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", GET_MEMORY_MODULE_INFORMATION_JSON);

            // Parse Return Code
            var returnCode = uint.Parse(jsonResponse[GET_MEMORY_MODULE_INFORMATION_NAME]["return_code"].ToString());
            if (returnCode == 0)
            {
                output.IsSuccessful = true;
                output.IsWriteEnabled = bool.Parse(jsonResponse[GET_MEMORY_MODULE_INFORMATION_NAME]["can_edit"].ToString());
                // slot_mask is parsed as a byte, so a value above 255 throws OverflowException.
                output.EnabledMask = byte.Parse(jsonResponse[GET_MEMORY_MODULE_INFORMATION_NAME]["slot_mask"].ToString());
                var dimmType = uint.Parse(jsonResponse[GET_MEMORY_MODULE_INFORMATION_NAME]["dimm_type"].ToString());
                // Only codes 1 and 2 are recognized; any other dimm_type maps to Unknown rather
                // than failing.
                switch (dimmType)
                {
                    case 0x1:
                        output.DRAMType = DRAMType.DDR4;
                        break;
                    case 0x2:
                        output.DRAMType = DRAMType.DDR5;
                        break;
                    default:
                        output.DRAMType = DRAMType.Unknown;
                        break;
                }
            }
            else
            {
                output.IsSuccessful = false;
            }
            return output;
        }

        /// <summary>
        /// Writes slot, start byte and count into the shared template and sends it once without
        /// retry. Each returned value must parse as a byte, 0–255; larger values throw
        /// OverflowException.
        /// </summary>
        public SpdReadBytesOutput ReadSpdBytes(int slotNumber, int startByte, int numberOfBytes)
        {
            Log.LogInformation($"DEBUG: Read {numberOfBytes} bytes @ {startByte}");

            var output = new SpdReadBytesOutput();

            READ_SPD_BYTES_JSON[READ_SPD_BYTES_NAME]["slot"] = slotNumber;
            READ_SPD_BYTES_JSON[READ_SPD_BYTES_NAME]["start_byte"] = startByte;
            READ_SPD_BYTES_JSON[READ_SPD_BYTES_NAME]["read_count"] = numberOfBytes;

            var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", READ_SPD_BYTES_JSON);

            // Parse Return Code
            var returnCode = uint.Parse(jsonResponse[READ_SPD_BYTES_NAME]["return_code"].ToString());
            // values is parsed before the return code is checked, so every reply must contain it
            // even when reporting failure; a missing field throws NullReferenceException to the
            // caller.
            var bytes = JArray.Parse(jsonResponse[READ_SPD_BYTES_NAME]["values"].ToString());

            if (returnCode != 0)
            {
                Log.LogError($"Read SPD bytes failed with return code {returnCode}");
                output.IsSuccessful = false;
                return output;
            }

            if (bytes is null)
            {
                Log.LogError("Read SPD bytes failed, no values returned");
                output.IsSuccessful = false;
                return output;
            }

            output.IsSuccessful = true;

            // The array is sized by the number of values returned, not by numberOfBytes requested.
            output.Bytes = new byte[bytes.Count];

            int cnt = 0;
            foreach (var value in bytes)
            {
                output.Bytes[cnt] = byte.Parse(value.ToString());
                cnt += 1;
            }

            return output;
        }

        public bool SetXmpBytes(uint slotNumber, uint profileIndex, byte[] bytes)
        {
            // Profiles are 3 indexed on Z590
            uint xmpProfile = checked(profileIndex - 3);
            // Sent once without retry. Exceptions from the client or from parsing the reply reach
            // the caller, and only a zero return_code gives true.
            SET_XMP_PROFILE_BYTES_JSON[SET_XMP_PROFILE_BYTES_NAME]["slot"] = slotNumber;
            SET_XMP_PROFILE_BYTES_JSON[SET_XMP_PROFILE_BYTES_NAME]["profile"] = xmpProfile;
            // Converting a List<byte> gives a JSON array of numbers. JArray.FromObject on the
            // byte[] itself would serialize to a base64 string and throw, because a string is not
            // an array.
            SET_XMP_PROFILE_BYTES_JSON[SET_XMP_PROFILE_BYTES_NAME]["profile_bytes"] = JArray.FromObject(bytes.ToList());

            var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", SET_XMP_PROFILE_BYTES_JSON);

            // Parse Return Code
            var returnCode = uint.Parse(jsonResponse[SET_XMP_PROFILE_BYTES_NAME]["return_code"].ToString());
            if (returnCode == 0)
            {
                return true;
            }
            else
            {
                Log.LogError($"Failed to set XMP bytes: {returnCode}");
                return false;
            }
        }

        /// <summary>
        /// Any value other than the two named ones, including undefined enum values, maps to
        /// "Unknown".
        /// </summary>
        public string CoreParkingStatusToString(CoreParkingStatus status)
        {
            switch (status)
            {
                case CoreParkingStatus.UnParked:
                    return "UnParked";
                case CoreParkingStatus.Parked:
                    return "Parked";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Status starts as CoreCount copies of "Unknown" and is replaced by the reply's list only
        /// on success. coreIndices is enumerated twice, once by Count and once by the loop, so a
        /// lazily generated sequence must yield the same items both times for core_count to match
        /// the entries sent.
        /// </summary>
        public CoreParkingResponse GetCoreParkingStatus(IEnumerable<uint> coreIndices, uint classType, bool doRetries = true)
        {
            var response = new CoreParkingResponse()
            {
                IsSuccessful = false,
                Status = Enumerable.Repeat(CoreParkingStatusToString(CoreParkingStatus.Unknown), checked((int)CoreCount)).ToArray()
            };

            var numCores = coreIndices.Count();

            // Replacing the whole object discards any fields left from a previous core parking
            // call on this shared template.
            CORE_PARK_ACTION_JSON["CoreParkAction"] = new JObject()
            {
                ["version"] = 1,
                ["core_count"] = numCores,
                ["FeatureName"] = CoreActions[CommonDefinitions.CoreActionsKey.QueryCoreStates]
            };

            var coreParkingInfo = new JArray();

            // Each index is sent as an hgs_index together with the caller's classType.
            foreach (var index in coreIndices)
            {
                var coreParkingInformationStruct = new JObject();
                coreParkingInformationStruct["hgs_index"] = index;
                coreParkingInformationStruct["class_type"] = classType;
                coreParkingInfo.Add(coreParkingInformationStruct);
            }

            CORE_PARK_ACTION_JSON["CoreParkAction"]["core_parking_info"] = coreParkingInfo;

            try
            {
                var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", CORE_PARK_ACTION_JSON);
                int tries_IPF = 1;

                if (doRetries)
                {
                    // This reply reports success under "Success" with a capital S, unlike the
                    // lowercase "success" in MailboxAction replies.
                    while (((jsonResponse is null) || (jsonResponse["CoreParkAction"] is null) || (jsonResponse["CoreParkAction"]["Success"] is null) || !bool.Parse(jsonResponse["CoreParkAction"]["Success"].ToString())) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                    {
                        Log.LogError($"CORE_PARKING GET command failed, trying again. Tries so far: {tries_IPF}");
                        tries_IPF++;
                        System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                        jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", CORE_PARK_ACTION_JSON);
                    }
                }

                if ((jsonResponse is null) || (jsonResponse["CoreParkAction"] is null) || (!bool.Parse(jsonResponse["CoreParkAction"]["Success"].ToString())))
                {
                    Log.LogError($"CORE_PARKING GET command failed, number of tries attempted and failed: {tries_IPF}");
                    throw new Exception("Unable to get core parking status from IPF, max number of tries attempted.");
                }

                // Always true at this point, because the check above throws otherwise; the else
                // branch is reached only when the Status list is null.
                var success = bool.Parse(jsonResponse["CoreParkAction"]["Success"]?.ToString() ?? "false");
                var status = JArray.Parse(jsonResponse["CoreParkAction"]["Status"]?.ToString());

                if (success && status is not null)
                {
                    Log.LogInformation("Success in reading core parking status");
                    response.IsSuccessful = true;
                    // The returned array takes the reply's length, which may differ from
                    // CoreCount.
                    response.Status = status.ToObject<String[]>();
                }
                else
                {
                    var errorMsg = jsonResponse["CoreParkAction"]["ErrorMessage"]?.ToString() ?? "Unknown error.";
                    Log.LogError("Failure in reading core parking status, error message: " + errorMsg);
                }
            }
            catch (Exception ipfFatalEx)
            {
                Log.LogCritical(ipfFatalEx);
            }

            return response;
        }

        /// <summary>
        /// Sends a park, unpark or query action for the given indices, with the same retry and
        /// reply checks as GetCoreParkingStatus. On success only IsSuccessful changes; Status stays
        /// all "Unknown" because a write reply is not read for states.
        /// </summary>
        public CoreParkingResponse SetCoreParkingStatus(IEnumerable<uint> coreIndices, CommonDefinitions.CoreActionsKey featureName, bool doRetries = true)
        {
            var response = new CoreParkingResponse()
            {
                IsSuccessful = false,
                Status = Enumerable.Repeat(CoreParkingStatusToString(CoreParkingStatus.Unknown), checked((int)CoreCount)).ToArray()
            };

            // Enum.IsDefined only checks that the value is a declared member; the CoreActions
            // lookup below still needs a map entry for it.
            if (Enum.IsDefined(typeof(CommonDefinitions.CoreActionsKey), featureName))
            {
                var numCores = coreIndices.Count();

                CORE_PARK_ACTION_JSON["CoreParkAction"] = new JObject()
                {
                    ["version"] = 1,
                    ["core_count"] = numCores,
                    ["FeatureName"] = CoreActions[featureName]
                };

                var coreParkingInfo = new JArray();

                foreach (var index in coreIndices)
                {
                    var coreParkingInformationStruct = new JObject();
                    coreParkingInformationStruct["hgs_index"] = index;
                    // Each entry sends the same fixed class_type, unlike GetCoreParkingStatus,
                    // which takes it from the caller.
                    coreParkingInformationStruct["class_type"] = 15u;
                    coreParkingInfo.Add(coreParkingInformationStruct);
                }

                CORE_PARK_ACTION_JSON["CoreParkAction"]["core_parking_info"] = coreParkingInfo;

                try
                {
                    var jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", CORE_PARK_ACTION_JSON);

                    int tries_IPF = 1;

                    if (doRetries)
                    {
                        while (((jsonResponse is null) || (jsonResponse["CoreParkAction"] is null) || (jsonResponse["CoreParkAction"]["Success"] is null) || !bool.Parse(jsonResponse["CoreParkAction"]["Success"].ToString())) && tries_IPF < MAX_NUMBER_ITERATIONS && TimeoutController.DoRetries)
                        {
                            Log.LogError($"CORE_PARKING SET command failed, trying again. Tries so far: {tries_IPF}");
                            tries_IPF++;
                            System.Threading.Thread.Sleep(RETRY_INTERVAL_MS);
                            jsonResponse = _ipf.ExecuteCommand("Platform.SOC.Overclocking", CORE_PARK_ACTION_JSON);
                        }
                    }

                    if ((jsonResponse is null) || (jsonResponse["CoreParkAction"] is null) || (!bool.Parse(jsonResponse["CoreParkAction"]["Success"].ToString())))
                    {
                        Log.LogError($"CORE_PARKING SET command failed, number of tries attmpted and failed: {tries_IPF}");
                        throw new Exception("Unable to set core parking status.");
                    }

                    var success = bool.Parse(jsonResponse["CoreParkAction"]["Success"]?.ToString() ?? "false");

                    if (success)
                    {
                        Log.LogInformation($"Success in executing - {featureName}");
                        response.IsSuccessful = true;
                    }
                    else
                    {
                        var errorMsg = jsonResponse["CoreParkAction"]["ErrorMessage"]?.ToString() ?? "Unknown error.";
                        Log.LogError("Failed in setting core parking status, error message: " + errorMsg);
                    }
                }
                catch (Exception ipfFatalEx)
                {
                    Log.LogCritical(ipfFatalEx);
                }
            }
            else
            {
                Log.LogError("Unrecognized feature name for core parking writes: " + CoreActions[featureName]);
            }

            return response;
        }

        /// <summary>
        /// Method to extract each core's affinity bits for group 0 and 1 into an array of just those bits.
        /// For example, Core 1 has an affinity of 2, so it would return an array of [2, 0]. In the future, if
        /// we have multiple groups, this method will need to be updated to return an array equivalent to the
        /// number of groups we have with each item being a 64-bit value like those shown above.
        /// </summary>
        /// <param name="cores">Collection of core numbers to extract affinity bits from</param>
        /// <returns>Single array for group0&group1 affinity bits e.g. [6,1] (cores 1,2,&64)</returns>
        private static ulong[] ExtractAffinities(IEnumerable<int> cores)
        {
            var affinitySet = new ulong[2];                      // Will be {group0,group1} in the end

            foreach (var core in cores)              // for each core in our list...
            {
                var coreGroup = core / 64;
                if (coreGroup > 2)
                {
                    throw new ArgumentException($"Attempted to affinitize to core {core}, which is greater than our capacity.");
                }

                affinitySet[coreGroup] |= (ulong)((1UL) << (core % 64));     // Create a bitmask 0001000 etc. and save it for the group this particular core belongs to inside the array
            }

            return affinitySet;
        }

        /// <summary>
        /// Converts an enumerable of cores into a Dictionary of GroupId -> (AffinitySet -> Data), where the affinity set represents the cores to enact the command on and data represents any value being set empty.
        /// </summary>
        /// <typeparam name="T">type (i.e. uint for pl and bool for pp)</typeparam>
        /// <param name="cores">enumerable of cores to convert</param>
        /// <param name="data">Data of type T e.g. true or false for PP state</param>
        /// <returns>Dictionary of GroupId -> (AffinitySet -> Data)</returns>
        public Dictionary<uint, Dictionary<ulong, T>> ConvertCoresListToGroupAffinitiesWithData<T>(IEnumerable<int> cores, T data)
        {
            var groupAffinityDataInfo = new Dictionary<uint, Dictionary<ulong, T>>();
            var affinityDataInfo = new Dictionary<ulong, T>();

            if (cores.Any())
            {
                var affinities = ExtractAffinities(cores);

                for (uint i = 0; i < affinities.Length; i++)
                {
                    if (affinities[i] != 0)
                    {
                        groupAffinityDataInfo.Add(i, new Dictionary<ulong, T> { { affinities[i], data } });
                    }
                }
            }
            else
            {
                // Apply to all cores
                affinityDataInfo.Add(0, data);
                groupAffinityDataInfo.Add(0, affinityDataInfo);
            }

            return groupAffinityDataInfo;
        }

        /// <summary>
        /// Converts an enumerable of cores into a Dictionary of GroupId -> AffinitySet, where the affinity set represents the cores to enact the command on.
        /// </summary>
        /// <param name="cores">enumerable of cores to convert</param>
        /// <returns>Dictionary of GroupId -> AffinitySet</returns>
        public Dictionary<uint, ulong> ConvertCoresListToGroupAffinities(IEnumerable<int> cores)
        {
            var groupAffinityDataInfo = new Dictionary<uint, ulong>();

            if (cores.Any())
            {
                var affinities = ExtractAffinities(cores);

                for (uint i = 0; i < affinities.Length; i++)
                {
                    if (affinities[i] != 0)
                    {
                        groupAffinityDataInfo.Add(i, affinities[i]);
                    }
                }
            }
            else
            {
                // Read from all cores
                groupAffinityDataInfo.Add(0, 0);
            }

            return groupAffinityDataInfo;
        }
    }
}
