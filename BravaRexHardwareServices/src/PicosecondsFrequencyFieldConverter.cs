namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Converts a 2-byte little-endian picosecond cycle time to a frequency and back.
    /// </summary>
    class PicosecondsFrequencyFieldConverter : XmpFieldConverter
    {
        public PicosecondsFrequencyFieldConverter()
            : base()
        {
        }

        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 2)
            {
                throw new ArgumentException(string.Format("Expected 2 bytes, but got {0}", bytes.Count()));
            }

            Log.LogInformation(string.Format("Converting bytes {0} and {1}", bytes.ElementAt(0), bytes.ElementAt(1)));

            // Low byte comes first; bytes 0x71, 0x01 give 0x0171 = 369.
            this.BytesValue = (ushort)((bytes.ElementAt(1) << 8) | bytes.ElementAt(0));
            this.Value = PicosecondsToFrequency(bytes.ElementAt(0), bytes.ElementAt(1));
        }

        public int PicosecondsToFrequency(byte lsByte, byte msByte)
        {
            var picoseconds = (msByte << 8) | lsByte;

            // Frequency is 1,000,000 / picoseconds, truncated; 369 ps gives 2710. Zero picoseconds
            // maps to 0 so there is no division by zero.
            return picoseconds == 0 ? 0 : (int)(decimal.One / picoseconds * 1000000);
        }

        public override IEnumerable<byte> ConvertToBytes(decimal value)
        {
            List<byte> bytes = new List<byte>();
            int picoseconds = FrequencyToPicoseconds((int)value);

            this.Value = value;
            this.BytesValue = picoseconds;
            bytes.Add((byte)(picoseconds & 0xFF));
            // Written low byte first to match ConvertFromBytes; values over 65535 lose their upper
            // bits.
            bytes.Add((byte)(picoseconds >> 8));

            return bytes;
        }

        public static int FrequencyToPicoseconds(int frequency)
        {
            // use this as the intermediate value to try and round this properly; truncation will result
            // in the actual frequency being lower at times, which means the DIMMs - even with an XMP profile - 
            // may truncate and end up lower than their potential frequency.
            decimal megaHertz = (decimal)frequency / (decimal)1000000;
            // Same as 1,000,000 / frequency, truncated; 2710 gives 369. A frequency of 0 maps to
            // 0.
            return megaHertz == decimal.Zero ? 0 : (int)(decimal.One / megaHertz);
        }
    }
}
