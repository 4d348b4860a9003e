using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    using System.Collections.Generic;

    using BctCore.DataStructures;

    /// <summary>
    /// Tunable BIOS controls, with conversion between display and hardware values and an export of
    /// the settings table.
    /// </summary>
    public interface ITunableControlsModel
    {
        List<BctKnob> TunableControls { get; }

        /// <summary>
        /// Finds the data value for the given tunable control.
        /// </summary>
        /// <param name="controlId">
        /// The control identifier.
        /// </param>
        /// <param name="displayValue">
        /// The display value.
        /// </param>
        /// <returns>
        /// The data value.
        /// </returns>
        uint FindDataValue(uint controlId, decimal displayValue);

        /// <summary>
        /// Finds the display value.
        /// </summary>
        /// <param name="controlId">
        /// The control id.
        /// </param>
        /// <param name="hardwareValue">
        /// The hardware Value.
        /// </param>
        /// <returns>
        /// The display value.
        /// </returns>
        decimal FindHardwareValue(uint controlId, uint hardwareValue);

        /// <summary>
        /// Sets the restart manager to run on reboot, then reboots; failures are logged, not
        /// thrown.
        /// </summary>
        void PerformSmiRestart();

        string DumpControls();

        /// <summary>
        /// Maps display value to hardware value; null when the control id is unknown.
        /// </summary>
        Dictionary<decimal, uint> GetSupportedValueDictionary(uint controlId);
    }
}
