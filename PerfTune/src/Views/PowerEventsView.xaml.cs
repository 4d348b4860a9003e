/*
 * Code-behind for the power events view: it creates its view model, initializes and binds it only
 * in interactive mode, and sends three buttons to it. Enabling AC/DC switching first saves the
 * current proposals and test-proposes the Defaults profile. It then restores the saved proposals
 * and shows a dialog that asks whether to continue and carries the restart flag. If the user
 * continues, Defaults is proposed again and applied before switching is enabled.
 */
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModels;
using PerfTune.Views.PowerEvents;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System.Linq;

namespace PerfTune.Views
{
    /// <summary>
    /// Interaction logic for PowerEventsView.xaml
    /// </summary>
    public partial class PowerEventsView
    {
        private PowerEventsViewModel viewModel;

        public PowerEventsView()
        {
            InitializeComponent();
            viewModel = new PowerEventsViewModel();

            // When InteractiveMode is false, the view model is created but never initialized or
            // bound.
            if (DesignerManager.InteractiveMode)
            {
                viewModel.Initialize();
                DataContext = viewModel;
            }
        }

        private void CreateDC_Click(object sender, RoutedEventArgs e)
        {
            viewModel.EnableAcDcSwitching(true);
        }

        private void EnableAcDcSwitching_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Save off proposals
            IManualTuningManager tuningManager = IoC.Resolve<IManualTuningManager>();
            Error.Check(tuningManager != null);

            // The proposed profile is taken before DiscardChanges so that the user's pending edits
            // can be proposed again after the Defaults check.
            XtuTuningChangeList startingProfile = tuningManager.GetProposedProfile();
            Error.Check(startingProfile != null, "Starting profile was null");

            tuningManager.DiscardChanges();

            IProfileManager profileManager = IoC.Resolve<IProfileManager>();
            Error.Check(profileManager != null, "Profile manager was null");
            var defaultProfile = profileManager.GetProfiles().SingleOrDefault(p => p.ProfileName == "Defaults");
            if(defaultProfile != null)
            {
                // A failed proposal ends the handler here, before the saved proposals are proposed
                // again and before the override cursor is cleared.
                if (!tuningManager.ProposeProfile(defaultProfile.TuningProfile))
                {
                    Logging.LogError("An error occurrred proposing the default profile");
                    return;
                }

            }
            else
            {
                Logging.LogError("Null default profile found in enable ac/dc switching");
            }

            // Revert back to the proposal
            tuningManager.DiscardChanges();
            // Proposing the saved profile again means RebootRequired, read below for the dialog,
            // reflects the user's pending changes rather than Defaults.
            tuningManager.ProposeProfile(startingProfile);
            Cursor = Cursors.Arrow;

            // Show enable ac/dc dialog
            EnableSwitchingWindow window = new EnableSwitchingWindow();
            window.IsRestartRequired = tuningManager.RebootRequired;

            Mouse.OverrideCursor = null;
            // ShowDialog blocks until the window closes, so ContinueSwitching is read only after
            // the user chooses.
            window.ShowDialog();

            if(window.ContinueSwitching)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                Error.Check(profileManager != null, "Profile manager was null");

                // Default Profile
                if (defaultProfile != null)
                {
                    // When Defaults exists, the restored proposals are discarded again and
                    // Defaults is applied instead. When it does not exist, whatever is currently
                    // proposed is applied, using the manager's current RebootRequired.
                    tuningManager.DiscardChanges();

                    var proposeSuccess = tuningManager.ProposeProfile(defaultProfile.TuningProfile);

                    if (!proposeSuccess)
                    {
                        return;
                    }
                }
                tuningManager.ApplyChanges(tuningManager.RebootRequired, false);

                // Switching is enabled only after the apply; this either turns the mode on or
                // starts DC tuning when switching is not yet set up.
                viewModel.EnableAcDcSwitching(true);

                Mouse.OverrideCursor = null;
            }
        }

        private void DisableAcDcSwitching_Click(object sender, RoutedEventArgs e)
        {
            viewModel.EnableAcDcSwitching(false);
        }
    }
}
