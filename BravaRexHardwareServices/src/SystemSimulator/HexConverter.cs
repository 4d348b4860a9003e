using System;

namespace BravaRex.HardwareServices.SystemSimulator
{
    /// <summary>
    /// Parses hex text, with or without a 0x prefix.
    /// </summary>
    public static class HexConverter
    {
        public static ulong ToULong(string hex)
        {
            return Convert.ToUInt64(hex, 16);
        }

        public static uint ToUInt32(string hex)
        {
            return Convert.ToUInt32(hex, 16);
        }
    }
}
