using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareServices
{
    class RawByteConverter : XmpFieldConverter
    {
        public RawByteConverter()
        {
        }

        //  Kind of like a read just before we expect to get our value.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() == 1) { 
                // The byte is passed through unchanged as the value.
                Value = bytes.ElementAt(0);
                this.BytesValue = bytes.ElementAt(0);
            } else 
                throw new ArgumentException($"Expected 1 byte, but got {bytes.Count()}");
        }


        //  Kind of like a write just before we will pass this into the system cache.
        public override IEnumerable<byte> ConvertToBytes(decimal value)
        {
            this.Value = value;
            // Convert.ToByte rounds a fractional value and throws outside 0-255.
            return new List<byte> { Convert.ToByte(value) };
        }

    }
}
