/*
 * Decodes one byte into a voltage: bit 7 gives the whole volt, 0 or 1, and bits 0 to 6 give
 * hundredths, so 0x8C reads as 1.12.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareServices
{
	/// <summary>
	///     <c>VoltageFieldConverterDDR4</c> Responsible for convering bytes to voltage values most commonly seen in PMIC regions.
	/// </summary>
	class VoltageFieldConverterDDR4 : XmpFieldConverter
	{
		public VoltageFieldConverterDDR4()
		{
		}

        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            // Only more than one byte is rejected; an empty sequence gets past this check and
            // fails at First().
            if (bytes.Count() > 1) throw new ArgumentException($"VoltageConverter only knows how to use exactly one byte.");
            uint val = bytes.First();
            if ((val & 0x80) > 0) {
                Value = 1;
            }
            else {
                Value = 0;
            }
            decimal part_val = (val & 0x7F);
            if (part_val > 99) throw new ArgumentException($"Byte given to voltage converter indicates a decimal value of > 99. This is not possible. ");
            Value += part_val / 100;
        }
	}
}
