/*
 * Code-behind for a tuning control whose Standard and Extreme radio buttons choose the ISO type
 * stored on a novice tuning view model, and whose buttons turn the speed optimizer on or off. The
 * constructor checks the button that matches the view model's current type. The Checked handler
 * turns the chosen button's name into an IsoType, asks the user to confirm before Extreme is
 * applied, and writes the result back to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.Models;
using PerfTune.ViewModels;

namespace PerfTune.Views {
    public partial class SpeedOptimizerTuningView : UserControl {
        private INoviceTuningViewModel viewModel = IoC.Resolve<INoviceTuningViewModel>();

        private IMessageBox _messageBox = IoC.Resolve<IMessageBox>();

        /// <summary>
        /// While true, ISOTypeSelectorChecked ignores Checked events, so buttons set from code do
        /// not prompt the user or write to the view model.
        /// </summary>
        private bool _internalCheckedUpdate = false;

        public SpeedOptimizerTuningView() {
            DataContext = viewModel;

            InitializeComponent();

            // The flag is raised around the initial selection so that restoring the stored type
            // does not show the Extreme warning again. Any other IsoType leaves both buttons
            // unchecked.
            _internalCheckedUpdate = true;
            switch (viewModel.SelectedIsoType) {
                case IsoType.Standard:
                    Standard.IsChecked = true;
                    break;
                case IsoType.Extreme:
                    Extreme.IsChecked = true;
                    break;
            }
            _internalCheckedUpdate = false;
        }

        private void SpeedOptimizer_Click(object sender, RoutedEventArgs e) {
            viewModel.SpeedOptimizer(true);
        }

        private void SpeedOptimizerOff_Click(object sender, RoutedEventArgs e) {
            viewModel.SpeedOptimizer(false);
        }

        public void ISOTypeSelectorChecked(object sender, RoutedEventArgs e) {
            if (sender is RadioButton && !_internalCheckedUpdate) {
                // The radio button's Name must match an IsoType member name exactly. For example,
                // a button named "Extreme" parses to IsoType.Extreme.
                IsoType newIsoType = (IsoType)Enum.Parse(typeof(IsoType), ((RadioButton)sender).Name);

                if (newIsoType == IsoType.Extreme) {
                    //display warning
                    var result = this._messageBox.PromptYesNo("Use Extreme Settings",
                                                              "Extreme settings are more optimistic and may not be stable on all system configurations. Standard mode is recommended for most users.",
                                                              "Ok", "Cancel", false);

                    // If the user cancels, the selection falls back to Standard both on screen and
                    // in the view model.
                    if (result == false) {
                        newIsoType = IsoType.Standard;
                        Standard.IsChecked = true;
                    }
                }
                viewModel.SelectedIsoType = newIsoType;
            }
        }
    }
}
