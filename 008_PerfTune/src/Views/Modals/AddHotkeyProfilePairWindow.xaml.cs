using System.Windows;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    /// <summary>
    /// Picks a profile and the hotkey that applies it; the caller sets the view model as
    /// DataContext and reads its selections when ShowDialog returns true.
    /// </summary>
    public partial class AddHotkeyProfilePairWindow : CustomWindow
    {
        public AddHotkeyProfilePairWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
