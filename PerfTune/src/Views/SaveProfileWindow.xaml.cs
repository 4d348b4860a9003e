using System.Linq;
using System.Windows;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModels;
using StandardTheme;

namespace PerfTune.Views
{
    /// <summary>
    /// Asks for a profile name to save the active settings under, or to rename a profile to; the
    /// writable profiles are listed, and picking one takes its name. ShowDialog returns true once
    /// the view model has saved or renamed.
    /// </summary>
    public partial class SaveProfileWindow : CustomWindow
    {
        public SaveProfileWindowViewModel viewModel = new SaveProfileWindowViewModel();

        public SaveProfileWindow()
        {
            InitializeComponent();
            foreach (var profile in IoC.Resolve<IProfileManager>().GetProfiles().Where(p => !p.IsReadOnly && p.IsUserVisible))
            {
                var item = new SaveProfileViewModel(profile);
                item.OnItemSelected += (sender, id) => ProfileName.Text = viewModel.OnItemSelected(sender, id);
                viewModel.Profiles.Add(item);
            }
            // Only active values are saved, so the note shows while changes are only proposed.
            viewModel.ProposedValueMessageVisibility = IoC.Resolve<IManualTuningManager>().GetProposedChangesCount() > 0 ? Visibility.Visible : Visibility.Collapsed;
            DataContext = viewModel;
            Loaded += (sender, e) => ProfileName.Focus();
        }

        public SaveProfileWindow(string defaultName) : this()
        {
            ProfileName.Text = defaultName;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.SaveButtonClick(ProfileName.Text.Trim()))
            {
                DialogResult = true;
            }
        }
    }
}
