/*
 * Warning prompt that records a telemetry event each time it is constructed and reports the user's
 * choice through Continue and SupressFuturePrompts. Cancel clears Continue, Continue sets it, and
 * the suppress button sets both before closing. A help link hands an article address to the
 * process launch library, and the window closes itself on application shutdown through its
 * dispatcher.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using BravaRex.Common;
using StandardTheme;
using BravaRex.Common.Interfaces;
using PerfTune.Managers;

namespace PerfTune.Views.Modals
{
    public partial class ProfileWarningWindow : CustomWindow
    {
        const string _telemetryMessage = "ProfileWarningDialog";

        public bool SupressFuturePrompts { get; private set; }
        public bool Continue { get; private set; }
        const string _helpUrl = "https://support.example/articles/000094889.html";

        public ProfileWarningWindow()
        {
            InitializeComponent();
            // Continue starts false here and Cancel sets it false again, so closing without the
            // continue or suppress buttons reads as declined.
            Continue = false;

            var telemetryManager = IoC.Resolve<ITelemetryManager>();
            // One event with count 1 is recorded per window instance under a fixed name, whatever
            // button the user later picks.
            telemetryManager.RecordEvent(_telemetryMessage, 1);

            AppManager.OnShutdown += AppManager_OnShutdown;
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Invalid SCA match")]
        private void AppManager_OnShutdown()
        {
            // Close is queued on the dispatcher so it runs on the UI thread regardless of which
            // thread raises shutdown.
            Dispatcher.BeginInvoke(new ThreadStart(() => Close()));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Continue = false;
            Close();
        }

        private void SuppressButton_Click(object sender, RoutedEventArgs e)
        {
            SupressFuturePrompts = true;
            Continue = true;
            Close();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Continue = true;
            Close();
        }

        private void ProfileWarningHyperlink_Click(object sender, RoutedEventArgs e)
        {
            var processLaunchLibrary = IoC.Resolve<IProcessLaunchLibrary>();
            // The help address is handed to the library's de-elevated launch method as the target
            // to start.
            processLaunchLibrary.LaunchDeelevatedProcess(_helpUrl);
        }
    }
}
