using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;


namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Same conversion, with a stored floor in cycles that the decoded value is never allowed to
    /// drop below.
    /// </summary>
    public class PicosecondsCyclesWithMinimumCyclesFieldConverter : PicosecondsCyclesFieldConverter
    {
        public PicosecondsCyclesWithMinimumCyclesFieldConverter()
        {

        }

        //  Kind of like a read just before we expect to get our value.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 5)
                throw new ArgumentException($"Expected 5 bytes, but got {bytes.Count()}");

            //  "byte 0" is the LSB of the value depending on multiplier.
            //  "byte 1" might exist and be the MSB.
            //  "byte 2" is the the minimum cycle AUTO value. The minimum it could ever be.
            int cycles = PicosecondsToCycles(bytes.ElementAt(0), bytes.ElementAt(1), bytes.ElementAt(3), bytes.ElementAt(4));
            int minimumCycles = bytes.ElementAt(2) & 0xFF;
            Value = Math.Max(cycles, minimumCycles);
            this.BytesValue = bytes.ElementAt(1) << 8 | bytes.ElementAt(0);
        }

        //  Kind of like a write just before we will pass this into the system cache.
        public override IEnumerable<byte> ConvertToBytes(decimal value, int minCycleTime)
        {
            // The cycle count is also written as one byte, so it must fit in 0-255.
            if (value > 255) {
                throw new Exception("Cycles times greater than 0xFF are not permitted.");
            }
            List<byte> bytes = new List<byte>();
            int timing = ClosestValuePs((int)value, minCycleTime);
            if ((timing & 0xFFFF_0000) > 0)
            {
                throw new ArgumentException($"Evaluated cycle value {value} @ {minCycleTime}/c and got an overflow value.");
            }
            this.Value = value;
            this.BytesValue = timing;
            bytes.Add((byte)(timing & 0xFF));
            bytes.Add((byte)(timing >> 8));
            // Third byte is the cycle count itself and is read back as the floor.
            bytes.Add((byte)((int)value & 0xFF));

            return bytes;
        }

        //Test for byte conversion to see what the min cycle byte size should be
        public override bool TestByteConversion(decimal value, int minCycleTime)
        {

            bool inRange = true;
            if (value > 255)
                inRange = false;
            else
            {
                int timing = ClosestValuePs((int)value, minCycleTime);
                if ((timing & 0xFFFF_0000) > 0)
                {
                    inRange = false;
                }
            }
            return inRange;
        }
    }
}
