using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// One tuning control as a hardware-access device reports it: its id, the values it accepts,
    /// its current and default values, the value it had when the service started (AtBoot), and
    /// how a change takes effect.
    /// </summary>
    public class TuningControlData
    {
        public uint ControlId { get; set; }
        public bool RebootRequired { get; set; }
        public bool Settable { get; set; }
        public decimal Active { get; set; }
        public decimal Default { get; set; }
        public decimal AtBoot { get; set; }
        public bool SupportsDynamicMode { get; set; }
        public IEnumerable<decimal> SupportedValues { get; set; }
        public bool IsFavoredCore { get; set; }
    }
}
