using System.Collections.Generic;
using System.ServiceModel;

namespace BravaRex.Common
{
    /// <summary>
    /// The server's service information endpoint
    /// (net.pipe://localhost/ExtremeTuningUtility/ServiceInfo).
    /// </summary>
    [ServiceContract]
    public interface IXtuServiceInfo
    {
        [OperationContract]
        bool Connect();

        /// <summary>
        /// The value of a named item (BrandString, ServiceVersion, …); empty or null when unknown.
        /// </summary>
        [OperationContract]
        string LookupItem(string itemId);

        [OperationContract]
        bool IsWatchdogRunning();

        /// <summary>
        /// Why the platform cannot be tuned, or only in part, one line each.
        /// </summary>
        [OperationContract]
        List<string> GenerateFeatureIssueList();

        /// <summary>
        /// The memory modules with XMP profiles.
        /// </summary>
        [OperationContract]
        List<XtuXmpSlot> GetXmpSlots();
    }
}
