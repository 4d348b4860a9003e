/*
 * Carries one control's state between SmiModel and its callers: the hardware value the BIOS
 * reports, the supported settings, and a proposed setting. SmiModel writes a control only when its
 * proposed hardware value differs from ActiveBiosValue.
 */
namespace BctCore.DataStructures
{
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using System.Diagnostics.CodeAnalysis;

    public class SmiItem
    {
        public uint Id { get; set; }

        public string Name
        {
            // Name is computed from Id on every read, so it follows Id and cannot be assigned.
            get { return ControlIdHelper.ControlIdToControlName(Id); }
        }

        [SuppressMessage(
            "Microsoft.Usage", 
            "CA2227:CollectionPropertiesShouldBeReadOnly", 
            Justification = "Cannot be read only")]
        public List<AcpiHardwareControlSetting> SupportedValues { get; set; }

        public AcpiHardwareControlSetting ProposedValue { get; set; }

        public uint ActiveBiosValue { get; set; }

        public uint? DefaultBiosValue { get; set; }

        public decimal? DefaultDisplayValue { get; set; }

        public decimal? ActiveDisplayValue { get; set; }
    }
}
