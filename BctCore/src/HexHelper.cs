namespace BctCore
{
    using System;

    /// <summary>
    /// Helper class to simplify conversion of values to hex display strings
    /// </summary>
    public static class HexHelper
    {
        /// <summary>
        /// Creates a hex display of the supplied value
        /// </summary>
        /// <param name="value">The value to format</param>
        /// <returns> Returns the hex display</returns>
        public static string CreateHexDisplay(uint value)
        {
            // The cast to Int64 selects a Convert.ToString overload that takes a base; for example
            // 0xA gives "A".
            string s = Convert.ToString((Int64)value, 16).ToUpper();

            // Pads single digits only, so 10 becomes "0Ah" and 0x100 becomes "100h".
            if(s.Length == 1)
            {
                s = "0" + s;
            }

            s += "h";

            return s;
        }
    }
}
