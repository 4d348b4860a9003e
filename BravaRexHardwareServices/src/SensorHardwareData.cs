/*
 * Plain data holder implementing ISensorHardwareData: a monitor id, decimal minimum and maximum,
 * an int type and a byte index, all settable and unvalidated.
 */
namespace BravaRex.HardwareServices
{
    using System;

    public class SensorHardwareData : ISensorHardwareData
    {
        #region ISensorHardwareData Methods

        public UInt32 MonitorId { get; set; }

        public Decimal Minimum { get; set; }

        public Decimal Maximum { get; set; }

        public int Type { get; set; }

        public byte Index { get; set; }

        #endregion
        #region Object Methods

        public SensorHardwareData() { }
        #endregion
    }
}
