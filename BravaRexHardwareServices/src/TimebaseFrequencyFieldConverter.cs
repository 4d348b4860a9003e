/*
 * Turns a cycle time, given as a timebase byte plus a signed fine correction, into a transfer
 * rate: 2000 divided by that period, rounded down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    class TimebaseFrequencyFieldConverter : XmpFieldConverter
    {
        private decimal _mtb;
        private decimal _ftb;
        public TimebaseFrequencyFieldConverter(decimal mtb, decimal ftb)
        {
            _mtb = mtb;
            _ftb = ftb;
        }

        //  Kind of like a read just before we expect to get our value.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 2) throw new ArgumentException($"Expected 2 bytes, but got {bytes.Count()}");
            Log.LogInformation($"Converting bytes {bytes.ElementAt(0)} and {bytes.ElementAt(1)}");
            Value = TimebaseToMegaTransfer(bytes.ElementAt(0), bytes.ElementAt(1));
        }

        public decimal TimebaseToMegaTransfer(byte mtbByte, byte ftbByte)
        {
            // The fine byte is signed: with _mtb 0.125 and _ftb 0.001, bytes 8 and 0xFF give 1.0 -
            // 0.001 = 0.999, and 2000 / 0.999 floors to 2002. A zero period throws on the
            // division.
            decimal bigValue = (mtbByte * _mtb) + (TwosComplement(ftbByte) * _ftb);
            decimal result = (1m / bigValue) * 1000 * 2;
            result = Math.Floor(result);

            return result;
        }
    }
}
