using System.Windows;
using PerfTune.ViewModels.Modals;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    /// <summary>
    /// Picks a profile and the hotkey that applies it; the caller sets the view model as
    /// DataContext and reads its selections when ShowDialog returns true, which OK gives only for a
    /// profile and a hotkey not paired yet.
    /// </summary>
    public partial class AddHotkeyProfilePairWindow : CustomWindow
    {
        public AddHotkeyProfilePairWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (((AddHotkeyPairingViewModel)DataContext).IsPairingValid)
            {
                DialogResult = true;
            }
        }
    }
}
