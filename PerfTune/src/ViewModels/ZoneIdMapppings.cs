namespace PerfTune.ViewModels
{
    using System.Collections.Generic;

    /// <summary>
    /// This class maintains a list of zone names and displayname mappings.
    /// </summary>
    public class ZoneIdMapppings
    {
        /// <summary>
        /// This dictionary maintains a list of zoneid - displayname mappings
        /// </summary>
        private Dictionary<string, string> zoneMappings = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the ZoneIdMappings class.
        /// </summary>
        public ZoneIdMapppings()
        {
            // Keys use the default case-sensitive comparer, and Add throws on a duplicate, so each
            // id can be listed only once.
            this.zoneMappings.Add("Other", "Other");
            this.zoneMappings.Add("CPUCore", "CPU Zone");
            this.zoneMappings.Add("CPUDie", "CPU Die");
            this.zoneMappings.Add("ICH", "ICH Zone");
            this.zoneMappings.Add("MCH", "MCH Zone");
            this.zoneMappings.Add("IOH", "IOH Zone");
            this.zoneMappings.Add("PCH", "PCH Zone");
            this.zoneMappings.Add("VR", "Voltage Regulator");
            this.zoneMappings.Add("Memory", "Memory Zone");
            this.zoneMappings.Add("Motherboard", "Ambient Motherboard");
            this.zoneMappings.Add("System", "Ambient System Zone");
            this.zoneMappings.Add("CPUInlet", "CPU Inlet Zone");
            this.zoneMappings.Add("SysInlet", "System Inlet");
            this.zoneMappings.Add("SysOutlet", "System Outlet");
            this.zoneMappings.Add("PSU", "PSU Zone");
            this.zoneMappings.Add("PSUInlet", "PSU Inlet");
            this.zoneMappings.Add("PSUOutlet", "PSU Outlet");
            this.zoneMappings.Add("HDD", "Hard Disk Drive");
            this.zoneMappings.Add("GPU", "Graphics Processing Unit");
        }

        /// <summary>
        /// Returns the friendly version of a zone name
        /// </summary>
        /// <param name="zoneId">default zone name</param>
        /// <returns>friendly display name for zone</returns>
        public string GetZoneName(string zoneId)
        {
            // Unknown ids are shown as they are, e.g. "Fan" stays "Fan". A null zoneId throws from
            // ContainsKey.
            if (!this.zoneMappings.ContainsKey(zoneId))
            {
                return zoneId;
            }

            return this.zoneMappings[zoneId];
        }
    }
}
