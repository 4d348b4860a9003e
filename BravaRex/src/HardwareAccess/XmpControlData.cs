/*
 * Holds one XMP control's id, precision, raw value and decimal formatted value.
 */
namespace BravaRex.HardwareAccess
{
    public class XmpControlData
    {
        public uint ControlId { get; set; }
        public uint Precision { get; set; }
        public uint Value { get; set; }
        public decimal FormattedValue { get; set; }
    }
}
