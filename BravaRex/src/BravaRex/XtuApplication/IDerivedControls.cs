namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// Provides a standard interface to control derived controls, which represent controls that are not returned by the platform, but are provided here local to the application.
    /// </summary>
    public interface IDerivedControls
    {
        /// <summary>
        /// Gets the list of available derived controls.
        /// </summary>
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        /// <summary>
        /// Update the derived controls to match the passed in tuning controls.
        /// </summary>
        /// <param name="tuningControls">controls to update the derived controls from.</param>
        /// <param name="platformInfo">platform to obtain values from.</param>
        /// <returns>Full set of all controls including the derived controls.</returns>
        IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls, IPlatformInformation platformInfo);
    }
}
