/*
 * Packs a voltage into one byte: bits 5 and 6 hold the whole volts and bits 0 to 4 count steps of
 * 0.05, with int.MaxValue as a sentinel for codes outside that range. ConvertFromBytes and
 * ConvertToBytes mirror each other, and the sentinel round-trips through 0x3F.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareServices
{
    /// <summary>
    ///     <c>VoltageFieldConverterDDR5</c> Responsible for convering bytes to voltage values most commonly seen in PMIC regions.
    /// </summary>
    public class VoltageFieldConverterDDR5 : XmpFieldConverter
    {
        public VoltageFieldConverterDDR5()
        {
        }

        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 1) throw new ArgumentException($"VoltageConverter only knows how to use exactly one byte.");
            int val = bytes.First();
            // Bit 7 is ignored; for example, 0x2B gives integer part 1 and 11 steps, so 1 + 0.55 =
            // 1.55.
            Value = (val >> 5 & 3);
            if (Value == 3) {
                Value = int.MaxValue;
            } 
            else {
                //Values 0-2 are integer parts, 3 indicates (1.1 * 1000) ms akin to Nitro voltage in Bravarex
                if (Value > 2) throw new ArgumentException($"Byte given to voltage converter indicates an integer value of > 2. This is not possible. ");
                decimal part_val = (val & 0x1F) / 20m;
                // Step counts 20 to 31 exceed 0.95 and map to the sentinel.
                if (part_val > 0.95m) {
                    Value = int.MaxValue;
                } else {
                    Value += part_val;
                }
            }
        }
        public override IEnumerable<byte> ConvertToBytes(decimal value) 
        {
            List<byte> bytes = new List<byte>();
            if (value.Equals(int.MaxValue))
            {
                // 0x3F decodes as integer part 1 with 31 steps, which exceeds 0.95, so it reads
                // back as the sentinel.
                bytes.Add(0x3F);
                return bytes;
            }

            int intpart = (int)value;
            if (intpart > 2)
                throw new ArgumentException($"Value given to voltage converter is > 2. This is not possible. ");

            // The fraction is truncated to whole 0.05 steps, so 1.57 becomes 11 steps, encodes as
            // 0x2B and reads back as 1.55.
            int decpart = (int)((value - intpart) * 20); // 19 possible decimal values

            if (decpart > 19)
                throw new ArgumentException($"Byte given to voltage converter indicates a decimal value of > 19. This is not possible. ");

            byte byteVal = (byte)(((byte)intpart << 5) | (byte)(decpart & 0x1F));
            bytes.Add(byteVal);
            return bytes; 
        }
    }
}
