using BravaRex.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareServices
{
    /// <summary>
    ///     <c>PicosecondsCyclesFieldConverter</c> responsible for converting bytes to <c>CAS</c> and other timing values.
    /// </summary>
    public class PicosecondsCyclesFieldConverter : XmpFieldConverter
    {
        public PicosecondsCyclesFieldConverter()
        {

        }

        //  Kind of like a read just before we expect to get our value.
        //  `bytes.ElementAt(0)` is the LSB and `bytes.ElementAt(1)` is the MSB.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            // Bytes 0 and 1 hold the timing in ps and bytes 2 and 3 the cycle time in ps, both
            // little-endian.
            if (bytes.Count() == 4) { 
                Value = PicosecondsToCycles(bytes.ElementAt(0), bytes.ElementAt(1), bytes.ElementAt(2), bytes.ElementAt(3));
                this.BytesValue = bytes.ElementAt(1) << 8 | bytes.ElementAt(0);
            } else
                throw new System.ArgumentException($"Expected 4 bytes, but got {bytes.Count()}");
        }

        /// <summary>
        ///     Responsible for returning a CAS Latency value in picoseconds given two bytes from the XMP
        ///     as well as the JEDEC cycle time.
        /// </summary>
        /// <param name="lsByte">least significant byte of the timing</param>
        /// <param name="msByte">most significant byte (high value) of timing</param>
        /// <param name="cycleTimeLsByte">least significant byte of timing</param>
        /// <param name="cycleTimeMsByte">most significant byte (high value) of the timing</param>
        public int PicosecondsToCycles(byte lsByte, byte msByte, byte cycleTimeLsByte, byte cycleTimeMsByte)
        {
            
            int jedec_cycles = cycleTimeMsByte << 8 | cycleTimeLsByte;

            // Scales by 0.997 before the ceiling-like +1000/1000 step, so a result within 0.3%
            // above a whole cycle does not gain a cycle.
            int time_conversion = 997;
            long ps_subject = msByte << 8 | lsByte;

            // A zero timing or a zero cycle time returns 0 cycles.
            if (jedec_cycles == 0 || ps_subject == 0) return 0;
            
            // Uses long so ps*997 cannot overflow for 16-bit inputs, e.g. 14000 ps at 416 ps/c
            // gives 14000*997/416 = 33553, then 34553/1000 = 34.
            ps_subject *= time_conversion;
            ps_subject /= jedec_cycles;
            ps_subject += 1000;
            return (int)(ps_subject / 1000);
        }
        /// <summary>
        ///     Converts picoseconds to cycle given the minimum cycle time.
        /// </summary>
        /// <param name="ps">value in Picoseconds</param>
        /// <param name="minCycleTime">minimum cycle time in Picoseconds</param>
        /// <returns>Cycle value</returns>
        public int PicosecondsToCycles(int ps, int minCycleTime)
        {
            int time_conversion = 997; 
            if (minCycleTime == 0) return 0;
            // Int arithmetic: overflows for ps above about 2.15 million.
            ps *= time_conversion;
            ps /= minCycleTime;
            ps += 1000;
            return ps / 1000;
        }
        //  Kind of like a write just before we will pass this into the system cache.
        public override IEnumerable<byte> ConvertToBytes(decimal value, int minCycleTime)
        {
            // Uses big values to manage overflow protection
            List<byte> bytes = new List<byte>();
            int timing = ClosestValuePs((int)value, minCycleTime);
            // The timing must fit in the 16 bits that are written back.
            if ((timing & 0xFFFF_0000) > 0) {
                throw new ArgumentException($"Evaluated cycle value {value} @ {minCycleTime}/c and got an overflow value.");
            }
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
            int timing = ClosestValuePs((int)value, minCycleTime);
            if ((timing & 0xFFFF_0000) > 0)
            {
                inRange = false;
            }

            return inRange;
        }

        /// <summary>
        ///     Converts cycles to picoseconds given minimum cycle time.
        /// </summary>
        /// <param name="cycles">cycle value</param>
        /// <param name="minCycleTime">minimum cycle time in picoseconds</param>
        /// <returns>Picosecond value</returns>
        public int CyclesToPicoseconds(decimal cycles, int minCycleTime)
        {
            // Truncates any fractional picoseconds.
            return (int)(cycles * minCycleTime);
        }
        /// <summary>
        ///     Finds the closest picosecond value for a given cycle given the minimum cycle time.
        /// </summary>
        /// <param name="proposedCycle">cycle value</param>
        /// <param name="minCycleTime">minimum cycle time in picoseconds</param>
        /// <returns> clostest picosecond value </returns>
        public int ClosestValuePs(int proposedCycle, int minCycleTime)
        {
            // Zero cycles or a zero cycle time maps straight to 0 ps.
            if (proposedCycle == 0 || minCycleTime == 0) return 0;
            int accumulator = 0;
            // Starts from cycles*tCK and steps 1 ps at a time until the rounded cycle count
            // matches proposedCycle.
            int seedPs = CyclesToPicoseconds(proposedCycle, minCycleTime);
            accumulator = seedPs;
            int difference = (proposedCycle - PicosecondsToCycles(seedPs, minCycleTime)); // the closer we get to 0, the closer is our answer
           int direction = Math.Sign(difference);

            while (difference != 0)
            {
                // Overshooting past the target ends the search and keeps whichever of the two
                // candidates rounds to more cycles.
                if (Math.Sign(difference) != direction) // When direction changes, so do bounds
                {
                    accumulator = PicosecondsToCycles(accumulator, minCycleTime) > PicosecondsToCycles(seedPs, minCycleTime) ? accumulator : seedPs;
                    break;
                }
                accumulator += direction;
                difference = (proposedCycle - PicosecondsToCycles(accumulator, minCycleTime));
            }
            return accumulator;
        }

    }
}
