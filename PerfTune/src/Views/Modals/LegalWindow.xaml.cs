/*
 * Modal prompt that reports the user's choice through two flags read after it closes: Cancel
 * leaves both false, Continue sets only Continue, and the suppress button sets both before
 * closing. A notification banner is shown only on request, and a subscription to the application
 * shutdown event closes the window when the app shuts down.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    public partial class LegalWindow : CustomWindow
    {
        public bool SupressFuturePrompts { get; private set; }
        public bool Continue { get; private set; }

        public LegalWindow(bool showNotification)
        {
            InitializeComponent();

            // Both notification elements are made visible only when the caller passes true;
            // otherwise they keep the visibility the markup gives them.
            if (showNotification)
            {
                Notification.Visibility = Visibility.Visible;
                NotificationText.Visibility = Visibility.Visible;
            }

            AppManager.OnShutdown += AppManager_OnShutdown;
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Invalid SCA match")]
        private void AppManager_OnShutdown()
        {
            // Close is queued on the window's dispatcher so it runs on the UI thread, whichever
            // thread raises the shutdown event.
            Dispatcher.BeginInvoke(new ThreadStart(() => Close()));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SuppressButton_Click(object sender, RoutedEventArgs e)
        {
            Continue = true;
            SupressFuturePrompts = true;
            Close();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Continue = true;
            Close();
        }
    }
}
