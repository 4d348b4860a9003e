/*
 * Gives the power events view the current manual tuning mode and the AC/DC switching flag. A
 * request to enable switching becomes either a direct mode change or, when switching is not yet
 * set up, a move to the manual tuning view followed by DC tuning. Initialize must run before any
 * other member, because it resolves the power profile manager that the other members read through.
 * It also subscribes to change events from both managers and re-raises them as property change
 * notifications.
 */
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    public class PowerEventsViewModel : ViewModelBase<PowerEventsViewModel>
    {
        #region Private Fields
        private IPowerProfileManager powerProfileManager;
        private ManualTuningMode tuningMode;
        #endregion

        #region Properties
        public ManualTuningMode TuningMode
        {
            get
            {
                return tuningMode;
            }
            private set
            {
                tuningMode = value;
                NotifyPropertyChanged(p => p.TuningMode);
            }
        }

        public bool IsAcDcSwitchingEnabled
        {
            // No field backs this; it reads through to the manager each time, and
            // OnAcDcSwitchingModeChanged raises its notification.
            get{ return powerProfileManager.IsAcDcSwitchingModeEnabled;}
        }
        #endregion

        public bool EnableAcDcSwitching(bool enable)
        {
            // If enable is true and DC doesn't exist, enter manual tuning
            if (enable)
            {
                // When switching is already set up, the mode is simply turned on and the current
                // view is left alone.
                if (powerProfileManager.IsPowerSwitchingSetup)
                {
                    return powerProfileManager.EnableAcDcSwitchingMode(true);
                }

                // The value returned on this path comes from BeginDCTuning, not from
                // EnableAcDcSwitchingMode.
                IoC.Resolve<IPrimaryDisplayViewModel>().ChangeView(CurrentView.ManualTuning);

                return powerProfileManager.BeginDCTuning();
            }  
            return powerProfileManager.EnableAcDcSwitchingMode(false);
        }

        public void Initialize()
        {
            IManualTuningManager tuningManager = IoC.Resolve<IManualTuningManager>();
            Error.Check(tuningManager != null);
            tuningManager.OnTuningModeChanged += OnTuningModeChanged;

            // The mode is copied once here; later changes arrive through OnTuningModeChanged.
            TuningMode = tuningManager.TuningMode;

            powerProfileManager = IoC.Resolve<IPowerProfileManager>();
            Error.Check(powerProfileManager != null);

            powerProfileManager.OnAcDcSwitchingModeChanged += OnAcDcSwitchingModeChanged;
        }

        /// <summary>
        /// The event carries no data, so the mode is read again from the manager.
        /// </summary>
        private void OnTuningModeChanged()
        {
            IManualTuningManager tuningManager = IoC.Resolve<IManualTuningManager>();
            Error.Check(tuningManager != null);
            TuningMode = tuningManager.TuningMode;
        }

        private void OnAcDcSwitchingModeChanged()
        {
            NotifyPropertyChanged(p => p.IsAcDcSwitchingEnabled);
        }
    }
}
