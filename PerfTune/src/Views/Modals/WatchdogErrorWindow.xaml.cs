using System.Windows;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    /// <summary>
    /// Tells the user that the watchdog recovered the system from a failed tuning change.
    /// </summary>
    public partial class WatchdogErrorWindow : CustomWindow
    {
        public WatchdogErrorWindow()
        {
            InitializeComponent();
        }

        /// <summary>Adds the note that the running profile pairing was stopped.</summary>
        public void ShowProfilePairingMessage()
        {
            ProfilePairingMessage.Visibility = Visibility.Visible;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
