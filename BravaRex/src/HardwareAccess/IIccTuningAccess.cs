/*
 * Models tunable clocks and their access point. Each IccClock pairs decimal values with raw ulong
 * clock values, for both current and boot state, and lists frequency mappings. IIccTuningAccess
 * exposes those clocks and writes one by control id.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class IccClock
    {
        public uint ControlId { get; set; }
        public uint IccClockId { get; set; }
        public decimal CurrentValue { get; set; }
        public ulong CurrentClockValue { get; set; }
        public decimal BootValue { get; set; }
        public ulong BootClockValue { get; set; }
        public IEnumerable<IccClockFrequencyMapping> SupportedFrequencies { get; set; }
    }

    public class IccClockFrequencyMapping
    {
        public decimal DisplayFrequency { get; set; }
        public decimal WriteFrequency { get; set; }
        public IEnumerable<decimal> MatchFrequencies { get; set; }
    }

    public interface IIccTuningAccess
    {
        IEnumerable<IccClock> SupportedClocks { get; }

        /// <summary>
        /// Reports the outcome as a bool, not as a status code.
        /// </summary>
        bool WriteClock(uint controlId, decimal value);
    }
}
