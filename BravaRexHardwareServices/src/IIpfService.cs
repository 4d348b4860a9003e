using BravaRex.Common;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A service interface to allow getting and setting features from IPF.
    /// </summary>
    public interface IIpfService
    {
        //Public Methods
        string GetStringValue(string path, bool doRetries=true);
        bool GetBoolValue(string path, bool doRetries=true);
        Dictionary<string, string> GetDictionaryData(string path);
        JToken GetIpfNode(string path);
        decimal GetTemperatureValue(string path, bool doRetries = true);
        uint GetUintValue(string path, bool doRetries = true);
        int GetIntValue(string path, bool doRetries = true);
        ulong GetUlongValue(string path, bool doRetries = true);
        void SetValue(string path, long value);
        void SetValue(string path, ulong value);
        void SetValue(string path, bool value);
        void SetValue(string path, double value);
        void SetValue(string path, string value);
        bool IsIpfVersionValid();
        string MinSupportedIpfVersion { get; }
        string InstalledIpfVersion { get; }
        string ProviderVersion { get; }
        uint CoreCount { get; }
        IpfConnectionStatus IpfStatus { get; }

        /// <summary>
        /// groupAffinityInfo maps a processor group to a core affinity mask, as built by
        /// ConvertCoresListToGroupAffinities.
        /// </summary>
        IpfPerCoreResponse GetPerCoreValues(
            CommonDefinitions.PerCoreFeature feature, 
            Dictionary<uint, ulong> groupAffinityInfo,
            bool doRetries = true);

        /// <summary>
        /// The inner dictionary pairs an affinity mask with the value to write to those cores.
        /// </summary>
        IpfPerCoreResponse SetPerCoreValues(
            CommonDefinitions.PerCoreFeature feature,
            Dictionary<uint, Dictionary<ulong,ulong>> groupAffinityDataInfo,
            bool doRetries = true);

        /// <summary>
        /// cmd, param1 and param2 match the command and parameter fields of the mailbox register;
        /// one DataCompletionCode comes back per core addressed.
        /// </summary>
        IpfOcMailboxResponse GetMailboxValue(uint cmd, uint param1, uint param2, Dictionary<uint, ulong> groupAffinityInfo, bool doRetries = true);

        /// <summary>
        /// Unlike GetMailboxValue this takes no retry flag, so a write is attempted as the
        /// implementation decides.
        /// </summary>
        IpfOcMailboxResponse SetMailboxValue(uint cmd, uint param1, uint param2, Dictionary<uint, Dictionary<ulong, uint>> groupAffinityDataInfo);

        /// <summary>
        /// Every listed core gets the same data value, grouped by processor group and affinity
        /// mask.
        /// </summary>
        Dictionary<uint, Dictionary<ulong, T>> ConvertCoresListToGroupAffinitiesWithData<T>(IEnumerable<int> cores, T data);

        Dictionary<uint, ulong> ConvertCoresListToGroupAffinities(IEnumerable<int> cores);

        MemoryModuleInformationOutput GetMemoryModuleInformation();

        SpdReadBytesOutput ReadSpdBytes(int slotNumber, int firstByte, int numberOfBytes);

        bool SetXmpBytes(uint slotNumber, uint profileIndex, byte[] bytes);

        /// <summary>
        /// classType selects which core class is queried; the result holds one status string per
        /// index.
        /// </summary>
        CoreParkingResponse GetCoreParkingStatus(IEnumerable<uint> coreIndices, uint classType, bool doRetries = true);
        CoreParkingResponse SetCoreParkingStatus(IEnumerable<uint> coreIndices, CommonDefinitions.CoreActionsKey featureName,  bool doRetries = true);
    }

    /// <summary>
    /// Describes the XTU-IPFRequirementCheck status
    /// </summary>
    public enum IpfRegistryInjectionStatus
    {
        NotAttempted = 0,
        Success = 1,
        /// <summary>
        /// Set when the registry entry was written but IPF reads it only after a restart; it
        /// matches IPF_REQUIRES_REBOOT.
        /// </summary>
        RequiresReboot = 2,
        Failed = 3
    }

    /// <summary>
    /// Describes the Status of the IPF Connection 
    /// </summary>
    public enum IpfConnectionStatus
    {
        IPF_CONNECTION_OK = 0,			// Connection is good to go.
        IPF_ERROR,						// Some form of error. Covers the general case.
        IPF_NOT_RUNNING,				// Case where IPF is not running.
        IPF_UNSUPPORTED_VERSION,		// Case where IPF is running an unsupported version.
        IPF_REQUIRES_REBOOT				// Case where XTU has injected itself into the IPF registry, and thus requires a reboot.
    }
}
