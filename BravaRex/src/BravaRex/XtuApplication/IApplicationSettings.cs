namespace BravaRex.XtuApplication
{
    using BravaRex.Common;

    /// <summary>
    /// Application level settings and controls used to alter the behavior or expectations of the application (without necessarily changing the hardware).
    /// </summary>
    public interface IApplicationSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether tuning controls should be adjusted to match their previous values on reboot (Commit -> Reboot -> Commit).
        /// </summary>
        bool ShouldRestoreOnBoot { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether ISO (iso_enable) should be activated by the application.
        /// </summary>
        bool IsISOEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether adaptive voltage tables should be used or overridden with an active voltage.
        /// </summary>
        bool KeepVoltageOverridesAdaptive { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the ISO type that should be shown in the main configuration tab.
        /// </summary>
        IsoType EnabledISOType { get; set; }

        /// <summary>
        /// Cleanly implement notify property changed from INotifyPropertyChanged
        /// </summary>
        event System.Action<string> NotifyPropertyChanged;
    }
}
