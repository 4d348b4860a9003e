using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// Wraps access to any device that can manage tuning controls (and when it does
    /// the tuning controls should be populated).  Typically a driver.
    /// </summary>
    public interface IHardwareAccessDevice
    {
        /// <summary>
        /// When true it indicates that the DLL is responsible for supplying default (or
        /// "active") values for the tuning controls.  This is typically the case for drivers,
        /// which are not able to supply default values due to driver architecture.
        /// </summary>
        bool SuppliesDefaultValue { get; }
        /// <summary>
        /// When true it indicates that this source has real-time reporting capability (which allows,
        /// for example, the activeValue to be changed externally).
        /// </summary>
        bool IsRealTimeDevice { get; }
        /// <summary>
        /// When true it indicates that this source has the potential to communicate changes it
        /// received independently (e.g. third party call) to the value that contols the tuning
        /// controls it manages.
        /// </summary>
        bool PromiscuousListener { get; }
        /// <summary>
        /// Available tuning controls.
        /// </summary>
        IEnumerable<TuningControlData> TuningControls { get; }
        /// <summary>
        /// Atempts to write the given value to a control with a given ID
        /// </summary>
        /// <param name="controlId">Id of a control to be changed</param>
        /// <param name="value">Value to be writter</param>
        /// <returns>Result of writing the given value</returns>
        /// <remarks>If this is a device with PromiscuousListener capability it should implement the
        /// event changed at third party.</remarks>
        TuningResult Write(uint controlId, decimal value);
        /// <summary>
        /// If this is a device that supplies default values (according to the 
        /// SuppliesDefaultValues) then it will query the device for the current
        /// state of the resource it controls.
        /// </summary>
        /// <param name="controlID">The field ID used to query the HW</param>
        /// <returns>Whatever current value the HW has</returns>
        decimal GetTuningControlByID(uint controlID);
        /// <summary>
        /// Returns a map fo the active values in the device, if the vendor supports this
        /// </summary>
        /// <returns>
        /// Map from field id to active value
        /// </returns>
        Dictionary<uint, decimal> GetActiveValuesMap();
    }
}
