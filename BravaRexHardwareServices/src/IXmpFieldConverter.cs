using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Converts one XMP field between its SPD bytes and the value shown to the user; frequency is
    /// the cycle time in picoseconds for fields stored as times.
    /// </summary>
    public interface IXmpFieldConverter
    {
        decimal Value { get; }
        void ConvertFromBytes(IEnumerable<byte> bytes);
        IEnumerable<byte> ConvertToBytes(decimal value);
        IEnumerable<byte> ConvertToBytes(decimal value, int frequency);
        bool TestByteConversion(decimal value, int frequency);
    }
}
