/*
 * Reads a cycle count whose timebase value spans two bytes, with part of the second byte picked
 * out by a mask, and passes it to the base three-argument conversion with bytes 2 and 3 as the
 * cycle time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    class TimebaseCyclesMultibyteFieldConverter : TimebaseCyclesFieldConverter
    {
        private byte _upperByteMask;
        private int _maskStartIndex;

        public TimebaseCyclesMultibyteFieldConverter(decimal mtb, decimal ftb) : this(mtb, ftb, 0xFF, 0) { }

        public TimebaseCyclesMultibyteFieldConverter(decimal mtb, decimal ftb, byte upperByteMask, int maskStartIndex) : base(mtb, ftb)
        {
            _upperByteMask = upperByteMask;
            _maskStartIndex = maskStartIndex;
        }

        //  Kind of like a read just before we expect to get our value.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 4) throw new ArgumentException($"TimebaseCyclesMultibyteFieldConverter only knows how to use exactly 4 bytes.");
           
            // Byte 1 is masked, shifted down by _maskStartIndex, then placed above byte 0. With
            // the defaults, bytes 0x34 and 0x12 give 0x1234; mask 0xF0 with start 4 turns 0xA5
            // into 0x0A00.
            int adjustedUpperByte = (bytes.ElementAt(0) | ((bytes.ElementAt(1) & _upperByteMask) >> _maskStartIndex) << 8);
            Value = TimebaseToCycles(adjustedUpperByte, bytes.ElementAt(2), bytes.ElementAt(3));
        }
    }
}
