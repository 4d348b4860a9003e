/*
 * Plain data holder describing one hardware control and the settings it accepts.
 */
namespace BravaRex.HardwareAccess
{
    public class AcpiHardwareControlData
    {
        public uint ControlId { get; set; }

        public uint DefaultBiosValue { get; set; } //default BIOS Value

        public bool SupportsRealtime { get; set; } //identify if control is real time

        public bool SupportsDynamicMode { get; set; }

        public int Precision { get; set; }

        /// <summary>
        /// Each entry pairs a raw hardware value with its decimal display value.
        /// </summary>
        public System.Collections.Generic.IEnumerable<AcpiHardwareControlSetting> SupportedValues { get; set; }
    }
}
