/*
 * Warning prompt reporting the user's choice through Continue and SupressFuturePrompts: cancel
 * leaves both false, continue sets Continue, and suppress sets both. It closes itself on
 * application shutdown by queuing Close on its dispatcher so the UI thread does the work.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    public partial class SpeedOptimizerWarningWindow : CustomWindow
    {
        public bool Continue { get; private set; }
        public bool SupressFuturePrompts { get; private set; }

        public SpeedOptimizerWarningWindow()
        {
            InitializeComponent();
            AppManager.OnShutdown += AppManager_OnShutdown;
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Invalid SCA match")]
        private void AppManager_OnShutdown()
        {
            Dispatcher.BeginInvoke(new ThreadStart(() => Close()));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes without touching either flag, so both keep their default false.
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
