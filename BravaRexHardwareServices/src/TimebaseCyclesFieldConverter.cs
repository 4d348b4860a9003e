using System;
using System.Collections.Generic;
using System.Linq;

using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Converts a timing in timebase units into whole clock cycles by dividing it by the cycle time
    /// in the same units.
    /// </summary>
    class TimebaseCyclesFieldConverter : XmpFieldConverter
    {
        private decimal _mtb;
        private decimal _ftb;
        public TimebaseCyclesFieldConverter(decimal mtb, decimal ftb)
        {
            _mtb = mtb;
            _ftb = ftb;
        }

        //  Kind of like a read just before we expect to get our value.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() == 3)
                Value = TimebaseToCycles((int)bytes.ElementAt(0), bytes.ElementAt(1), bytes.ElementAt(2));
            else if (bytes.Count() == 4)
                Value = TimebaseToCycles((int)bytes.ElementAt(0), bytes.ElementAt(1), bytes.ElementAt(2), bytes.ElementAt(3));
            else throw new ArgumentException($"Expected 3 or 4 bytes, but got {bytes.Count()}");
        }

        //  Responsible for returning a CAS Latency value in clock cycles for .NET consumption given timebase values from the XMP.
        public decimal TimebaseToCycles(int mtbByte, byte cycleTimeMtb, byte cycleTimeFtb)
        {
            // Three-byte form with no fine correction on the timing itself.
            return TimebaseToCycles(mtbByte, 0, cycleTimeMtb, cycleTimeFtb);
        }

        //  Responsible for returning a CAS Latency value in clock cycles for .NET consumption given timebase values from the XMP.
        public decimal TimebaseToCycles(int mtbByte, byte ftbByte, byte cycleTimeMtb, byte cycleTimeFtb)
        {
            decimal bigValue = 
                ((mtbByte * _mtb) + (TwosComplement(ftbByte) * _ftb)) / 
                ((cycleTimeMtb * _mtb) + (TwosComplement(cycleTimeFtb) * _ftb));

            // The small subtraction keeps values only fractionally over an integer from rounding
            // up an extra cycle.
            bigValue -= 0.0025m;
            return Math.Ceiling(bigValue);

        }

    }
}
