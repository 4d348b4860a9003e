/*
 * Exposes engine service information to remote clients through one shared service instance that
 * keeps no state beyond its two engine references. Each call reads through to IServiceInformation
 * or ISPDAccess at the moment it arrives. A lookup tries static items before dynamic ones, and XMP
 * slot data from SPD access is copied into XtuXmpSlot transfer objects.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// The service information endpoint over the engine's IServiceInformation.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class XtuServiceInfoService : IXtuServiceInfo
    {
        private readonly IServiceInformation information;
        private readonly ISPDAccess spd;

        public XtuServiceInfoService(IServiceInformation information, ISPDAccess spd)
        {
            this.information = information;
            this.spd = spd;
        }

        /// <summary>
        /// Always true, whatever the engine's state.
        /// </summary>
        public bool Connect()
        {
            return true;
        }

        /// <summary>
        /// A static item, else a dynamic one read now; null when the engine has neither.
        /// </summary>
        public string LookupItem(string itemId)
        {
            if (information.GetServiceInformation().TryGetValue(itemId, out string value))
            {
                return value;
            }

            // The dynamic item is a function, so read() runs on every lookup and its value is
            // never stored here.
            return information.GetDynamicServiceInformation().TryGetValue(itemId, out Func<string> read) ? read() : null;
        }

        public bool IsWatchdogRunning()
        {
            return information.IsWatchdogRunning();
        }

        public List<string> GenerateFeatureIssueList()
        {
            return information.GenerateFeatureIssueList();
        }

        public List<XtuXmpSlot> GetXmpSlots()
        {
            // Each slot's XMP names are read at call time through GetXmpNames.
            return spd.XmpSlots.Select(s => new XtuXmpSlot { Index = s.Index, DRAMType = s.DRAMType, XmpNames = s.GetXmpNames() }).ToList();
        }
    }
}
