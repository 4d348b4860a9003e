using System;
using System.Collections.Generic;
using System.Linq;

using BravaRex.Common;


namespace BravaRex.HardwareServices
{
    public class NanosecondsCyclesFieldConverter : XmpFieldConverter
    {
        public NanosecondsCyclesFieldConverter()
        {

        }

        //  Kind of like a read just before we expect to get our value.
        //  `bytes.ElementAt(0)` is the LSB and `bytes.ElementAt(1)` is the MSB.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() == 4) { 
                Value = NanosecondsToCycles(bytes.ElementAt(0), bytes.ElementAt(1), bytes.ElementAt(2), bytes.ElementAt(3));
                this.BytesValue = bytes.ElementAt(1) << 8 | bytes.ElementAt(0);
            } else 
                throw new ArgumentException($"Expected 4 bytes, but got {bytes.Count()}");
        }

        //  Responsible for returning a CAS Latency value in nanoseconds given two bytes from the XMP
        //  as well as the JEDEC cycle time.
        public int NanosecondsToCycles(byte lsByte, byte msByte, byte cycleTimeLsByte, byte cycleTimeMsByte)
        {
            int jedec_cycles = cycleTimeMsByte << 8 | cycleTimeLsByte;
            // ns_subject is ns * 1000 to implement a fixed point decimal value
            // 997 means if a fractional value is present, we round up to the next cycle always
            int time_conversion = 997; 
            // Long avoids overflow of 65535*1000*997.
            long ns_subject = ((msByte << 8 | lsByte) * 1000 );

            if (jedec_cycles == 0 || ns_subject == 0) return 0;
            
            ns_subject *= time_conversion;
            ns_subject /= jedec_cycles;
            ns_subject += 1000;
            return (int)(ns_subject / 1000);
        }
        // Overload to handle nanosecond conversions
        public int NanosecondsToCycles(long ns, int minCycleTime)
        {
            // reuses above method by inputing ns at 3 decimals
            int time_conversion = 997000;
            if (minCycleTime == 0) return 0;
            ns *= time_conversion;
            ns /= minCycleTime;
            ns += 1000;
            return (int)(ns / 1000);
        }
        //  Kind of like a write just before we will pass this into the system cache.
        public override IEnumerable<byte> ConvertToBytes(decimal value, int minCycleTime)
        {
            List<byte> bytes = new List<byte>();
            // The result is not checked for fitting in 16 bits here; TestByteConversion does that
            // check separately.
            int timing = ClosestValueNs((int)value, minCycleTime);
            this.Value = value;
            this.BytesValue = timing;
            bytes.Add((byte)(timing & 0xFF));
            bytes.Add((byte)(timing >> 8));

            return bytes;
        }

        //Used just for testing byte conversions, whether they are able to exist in the 16 bit. Not sure where else this could be used
        public override bool TestByteConversion(decimal value, int minCycleTime)
        {
            bool inRange = true;
            int timing = ClosestValueNs((int)value, minCycleTime);
            if ((timing & 0xFFFF_0000) > 0)
            {               
                inRange = false;
            }
            
            return inRange;
        }

        /// <summary>
        ///     Converts cycles to nanoseconds given minimum cycle time.
        /// </summary>
        /// <param name="cycles">cycle value</param>
        /// <param name="minCycleTime">minimum cycle time in picoseconds</param>
        /// <returns>Nanosecond value</returns>
        public int CyclesToNanoseconds(int cycles, int minCycleTime)
        {
            // Truncates to whole ns, e.g. 40 cycles at 416 ps gives 16640/1000 = 16.
            return (int)((decimal)(cycles * minCycleTime) / 1000); // turn into nanoseconds
        }
        /// <summary>
        ///     Finds the closest nanosecond value for a given cycle given the minimum cycle time.
        /// </summary>
        /// <param name="proposedCycle">cycle value</param>
        /// <param name="minCycleTime">minimum cycle time in picoseconds</param>
        /// <returns> closest nanosecond value </returns>
        public int ClosestValueNs(int proposedCycle, int minCycleTime)
        {
            if (proposedCycle == 0 || minCycleTime == 0) return 0;
            int accumulator = 0;
            // Same 1-unit search as ClosestValuePs, but stepping in whole ns.
            int seedNs = CyclesToNanoseconds(proposedCycle, minCycleTime);
            accumulator = seedNs;
            int difference = (proposedCycle - NanosecondsToCycles(seedNs, minCycleTime)); // the closer we get to 0, the closer is our answer
            int direction = Math.Sign(difference);

            while (difference != 0)
            {
                // A change of sign means the target was passed; keep the candidate that rounds to
                // more cycles.
                if (Math.Sign(difference) != direction) // When direction changes, so do bounds
                {
                    accumulator = NanosecondsToCycles(accumulator, minCycleTime) > NanosecondsToCycles(seedNs, minCycleTime) ? accumulator : seedNs;
                    break;
                }
                accumulator += direction;
                difference = (proposedCycle - NanosecondsToCycles(accumulator, minCycleTime));
            }
            return accumulator;
        }

    }
}
