/*
 * Declares a contract for service details, ISO support and reboot-option flags, watchdog status
 * and a list of feature issues.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    public interface IServiceInformation
    {
        string SystemHardwareFingerprint { get; }
        string ProcessorBrandString { get; }

        Dictionary<string, string> GetServiceInformation();

        /// <summary>
        /// Each value is a Func&lt;string&gt;, so it can be evaluated when read rather than when
        /// the dictionary is built.
        /// </summary>
        Dictionary<string, Func<string>> GetDynamicServiceInformation();

        void CheckForIsoSupportWithRegistryKey();

        void UpdateIsoSupport(IsoType isoType, bool IsoEnabled);

        bool IsWatchdogRunning();

        bool GetXtuRebootOption(XtuRebootOption rebootOption);

        void SetXtuRebootOption(XtuRebootOption rebootOption, Boolean val);

        List<string> GenerateFeatureIssueList();
    }
}
