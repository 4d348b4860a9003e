/*
 * Plain data holder implementing IControllerHardwareData: a fan controller id, a controller index,
 * an automatic flag and a manual duty cycle, all freely settable and unvalidated.
 */
namespace BravaRex.HardwareServices
{
    using System;

    public class ControllerHardwareData : IControllerHardwareData
    {
        #region IControllerHardwareData Methods

        public UInt32 FanControllerId { get; set; }

        public byte ControllerIndex { get; set; }

        public Boolean Automatic { get; set; }

        public Decimal ManualDutyCycle { get; set; }

        #endregion
        #region Object Methods

        public ControllerHardwareData()
        {
        }
        #endregion
    }
}
