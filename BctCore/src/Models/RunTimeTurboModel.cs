namespace BctCore.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using Unity;

    /// <summary>
    /// Implementation of IRunTimeTurboModel
    /// </summary>
    public class RunTimeTurboModel : IRunTimeTurboModel
    {
        /// <summary>
        /// Hardware access device for the run time turbo
        /// </summary>
        private IHardwareAccessDevice runtimeTurboDevice;

        /// <summary>
        /// Initializes a new instance of the <see cref="RunTimeTurboModel"/> class.
        /// </summary>
        [InjectionConstructor]
        public RunTimeTurboModel()
        {
            try
            {
                // The first device is kept only if it exposes at least one control; otherwise the
                // second name is used.
                this.runtimeTurboDevice = IoC.Resolve<IHardwareAccessDevice>("SnbRealTimeTurbo");

                // If the first resolve throws, the second is never tried and the device stays
                // null.
                if (this.runtimeTurboDevice.TuningControls.Count() == 0)
                {
                    this.runtimeTurboDevice = IoC.Resolve<IHardwareAccessDevice>("SnbERealTimeTurbo");
                }
            }
            catch
            {
                // If the access wasn't present for Snb, just set it to null and move on.
                this.runtimeTurboDevice = null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RunTimeTurboModel"/> class.
        /// </summary>
        /// <param name="runtimeTurboDevice">Hardware access device for the run time turbo</param>
        public RunTimeTurboModel(IHardwareAccessDevice runtimeTurboDevice)
        {
            // This constructor requires a device; only the parameterless one can leave it null.
            Contract.Assert(runtimeTurboDevice != null, "runtimeTurboDevice must not be null");

            this.runtimeTurboDevice = runtimeTurboDevice;
        }

        #region IRunTimeTurboModel Members
        /// <summary>
        /// Gets a value indicating whether gets whether this control is supported on the present configuration
        /// </summary>
        public bool IsSupported
        {
            get
            {
                if (this.runtimeTurboDevice != null)
                {
                    // IsSupported is false when no device was resolved, so check it before reading
                    // ActiveValue or calling SetActiveValue.
                    var result = this.runtimeTurboDevice.TuningControls.Contains(p => p.ControlId == 0x0000003F);

                    return result;
                }

                return false;
            }
        }
        /// <summary>
        /// Gets the current active value
        /// </summary>
        public decimal ActiveValue
        {
            // Single throws when control 0x3F is missing or the device is null.
            get { return this.runtimeTurboDevice.TuningControls.Single(p => p.ControlId == 0x0000003F).Active; }
        }

        /// <summary>
        /// Gets the available values (frequency for this control)
        /// </summary>
        public IEnumerable<decimal> SupportedValues
        {
            get
            {
                if (this.IsSupported == false)
                {
                    return new List<decimal>();
                }

                // Single throws if control 0x3F appears more than once.
                return this.runtimeTurboDevice.TuningControls.Single(p => p.ControlId == 0x0000003F).SupportedValues;
            }
        }

        /// <summary>
        /// Sets the active driver based frequency.
        /// Will cause a PCU interrupt when successful that signals PCU to act upon it
        /// </summary>
        /// <param name="value">THe frequency to change to</param>
        /// <returns>True if the apply is successful and false otherwise</returns>
        public bool SetActiveValue(decimal value)
        {
            // Every result other than Success, whatever its kind, is returned as false.
            return this.runtimeTurboDevice.Write(0x0000003F, value);
        }

        #endregion
    }
}
