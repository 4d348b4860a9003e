namespace PerfTune.Managers
{
    using System;
    using System.Linq;
    using PerfTune.Interfaces;
    using PerfTune.ViewModels;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;
    using PerfTuneCommon.Interfaces;

    /// <summary>
    /// Provides functionality and information about power states (AC/DC, Battery, etc...) and current power profiles.
    /// Also provides methods to provide new profiles associated with power states.
    /// </summary>
    public class PowerProfileManager : IPowerProfileManager
    {
        /// <summary>
        /// Name of the automatically generated AC profile
        /// </summary>
        private const string SwitchingACProfileName = "(Auto) AC Profile {9D422F8D-1AD2-43bb-8822-FA67BD710A98}";

        /// <summary>
        /// Name of the automatically generated DC profile
        /// </summary>
        private const string SwitchingDCProfileName = "(Auto) DC Profile {9D422F8D-1AD2-43bb-8822-FA67BD710A98}";

        /// <summary>
        /// The current power state
        /// </summary>
        private PowerState currentPowerState;

        /// <summary>
        /// Initializes a new instance of the PowerProfileManager class.
        /// </summary>
        public PowerProfileManager()
        {
            // Stays false until set from outside; nothing in this class sets it to true.
            this.IsPowerSwitchingPossible = false;
        }

        /// <summary>
        /// Event raised when the powersource is changed (from AC/DC/Battery/Battery Saver)
        /// </summary>
        public event Action OnPowerStateChanged;

        /// <summary>
        /// Event raised when the AC/DC switching has changed
        /// </summary>
        public event Action OnAcDcSwitchingModeChanged;

        /// <summary>
        ///  Gets or sets a value indicating whether user can enable profile switching based on AC/DC
        /// </summary>
        public bool IsPowerSwitchingPossible { get; set; }

        /// <summary>
        /// Gets a value indicating whether profiles are setup for AC/DC switching
        /// </summary>
        public bool IsPowerSwitchingSetup
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the current power state
        /// </summary>
        public PowerState CurrentPowerState
        {
            get
            {
                return currentPowerState;
            }

            set
            {
                // Stored before the event is raised, so handlers read the new state through the
                // getter. The event fires on every set, even when the value is unchanged.
                currentPowerState = value;
                if (OnPowerStateChanged != null)
                {
                    OnPowerStateChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether AC/DC switching is enabled
        /// </summary>
        public bool IsAcDcSwitchingModeEnabled
        {
            get
            {
                // The flag lives in the profiles model, not in this class, so the model is
                // resolved on each read and each write.
                var prefs = IoC.Resolve<IProfilesModel>();
                return prefs.IsPowerSwitchingEnabled();
            }

            set
            {
                var prefs = IoC.Resolve<IProfilesModel>();
                prefs.EnablePowerSwitching(value);
                // Raised on every set, including unchanged values. EnableAcDcSwitchingMode and
                // CompletePowerTuningSetup write the model directly, so they do not raise this
                // event.
                if (OnAcDcSwitchingModeChanged != null)
                {
                    OnAcDcSwitchingModeChanged();
                }
            }
        }

        /// <summary>
        /// End the AC/DC automatic generation process and save the profiles and settings.
        /// </summary>
        /// <returns>Whether tuning was successfully ended</returns>
        public bool CompletePowerTuningSetup()
        {
            var profileManager = IoC.Resolve<IProfileManager>();

            // Must run before DiscardChanges below, or the current tuning would be dropped before
            // it is saved as the AC profile.
            profileManager.SaveActiveAsProfile(SwitchingACProfileName, false);

            var manualTuning = IoC.Resolve<IManualTuningManager>();
            manualTuning.DiscardChanges();
            var settings = IoC.Resolve<IProfilesModel>();

            // Matching is by exact name, so renaming either constant breaks the pairing.
            // SingleOrDefault yields null when no profile has the name and throws if two profiles
            // share it.
            var acProfile = settings.GetProfiles().SingleOrDefault(p => p.Name == SwitchingACProfileName);
            var dcProfile = settings.GetProfiles().SingleOrDefault(p => p.Name == SwitchingDCProfileName);
            
            // Both names must already exist, saved by BeginACTuning or BeginDCTuning. If either is
            // missing, switching is not enabled and only an error is logged.
            if (acProfile != null && dcProfile != null)
            {
                settings.SetAcDcProfiles(acProfile.Id, dcProfile.Id);
                settings.EnablePowerSwitching(true);

                this.ChangeTuningMode(ManualTuningMode.PowerSwitching);

                IPrimaryDisplayViewModel viewManager = IoC.Resolve<IPrimaryDisplayViewModel>();
                viewManager.ChangeView(CurrentView.PowerEvents);
            }
            else
            {
                Logging.LogError("No valid profile ids specified");
            }

            return true;
        }

        /// <summary>
        /// Cancel the process of automatically generating power profiles
        /// </summary>
        public void CancelPowerTuning()
        {
            var manualTuning = IoC.Resolve<IManualTuningManager>();
            // Falls back to showing the AC settings and returns to the power events view. This
            // method removes neither saved profile.
            this.ChangeTuningMode(ManualTuningMode.DisplayAC);

            IPrimaryDisplayViewModel viewManager = IoC.Resolve<IPrimaryDisplayViewModel>();
            viewManager.ChangeView(CurrentView.PowerEvents);
        }

        /// <summary>
        /// Begin the AC/DC automatic generation process in AC mode
        /// </summary>
        /// <returns>Whether the auto switch tuning started</returns>
        public bool BeginACTuning()
        {
            var profileManager = IoC.Resolve<IProfileManager>();
            // Saves the current settings under both names, so both profiles exist even if DC
            // tuning is never started.
            profileManager.SaveActiveAsProfile(SwitchingDCProfileName, false);
            profileManager.SaveActiveAsProfile(SwitchingACProfileName, false);

            // Navigate to all view
            INavigationViewModel navigationViewModel = IoC.Resolve<INavigationViewModel>();
            navigationViewModel.NavigateToItem("All");

            var manualTuning = IoC.Resolve<IManualTuningManager>();

            // The mode changes and unsaved edits are dropped only after the profiles above have
            // captured the current settings.
            this.ChangeTuningMode(ManualTuningMode.AutoAC);
            manualTuning.DiscardChanges();

            return true;
        }

        /// <summary>
        /// Begin the AC/DC automatic generation process in DC mode
        /// </summary>
        /// <returns>Whether the auto switch tuning started</returns>
        public bool BeginDCTuning()
        {
            var profileManager = IoC.Resolve<IProfileManager>();
            // Only the DC profile is written here. The AC profile keeps what BeginACTuning saved
            // until CompletePowerTuningSetup saves it again.
            profileManager.SaveActiveAsProfile(SwitchingDCProfileName, false);

            // Navigate to all view
            INavigationViewModel navigationViewModel = IoC.Resolve<INavigationViewModel>();
            navigationViewModel.NavigateToItem("All");

            var manualTuning = IoC.Resolve<IManualTuningManager>();

            this.ChangeTuningMode(ManualTuningMode.AutoDC);
            manualTuning.DiscardChanges();
            return true;
        }

        /// <summary>
        /// Enable the AC/DC power profile switching feature
        /// </summary>
        /// <param name="isEnabled">Whether power switching should be on or off</param>
        /// <returns>Whether it could be enabled or not</returns>
        public bool EnableAcDcSwitchingMode(bool isEnabled)
        {
            // Only disabling acts here. A true argument changes nothing, since switching is turned
            // on by CompletePowerTuningSetup. The result is true either way.
            if (!isEnabled)
            {
                // Disable power switching
                var prefs = IoC.Resolve<IProfilesModel>();
                // Written to the model directly, so OnAcDcSwitchingModeChanged is not raised from
                // here.
                prefs.EnablePowerSwitching(false);
                var manualTuning = IoC.Resolve<IManualTuningManager>();
                
                this.ChangeTuningMode(ManualTuningMode.DisplayAC);
            }
            
            return true;
        }

        /// <summary>
        /// Changes the tuning mode and discards all unsaved changes
        /// </summary>
        /// <param name="mode">Manual tuning mode</param>
        private void ChangeTuningMode(ManualTuningMode mode)
        {
            var manual = IoC.Resolve<IManualTuningManager>();
            // Checks that the manager resolved before its mode is changed.
            Error.Check(manual != null);
            manual.ChangeTuningMode(mode);                                
        }
    }
}
