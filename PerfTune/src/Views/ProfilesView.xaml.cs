/*
 * Profile list view, plus the routed commands it handles. The propose, export and upload handlers
 * read the view model's SelectedIndex and pass the selected profile's Id or DisplayName to the
 * view model, and the CanExecute handlers enable those commands only for a usable selection.
 * Upload results arrive through a ProfileUploadStatus event; a static handler turns them into
 * message boxes using services cached in static fields. CompareOnline reuses that handler for a
 * benchmarking view model. Export, propose and upload show a wait cursor around their view-model
 * call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;

using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views
{
    /// <summary>
    /// Each command has the same text and name, and all use the Windows Forms UserControl type as
    /// owner; ProfilesView has Executed and CanExecute handlers named after them.
    /// </summary>
    public static class ProfileCommands
    {
        public static RoutedUICommand DeleteCommand = new RoutedUICommand("Delete", "Delete", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand RenameCommand = new RoutedUICommand("Rename", "Rename", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand ProposeCommand = new RoutedUICommand("Propose", "Propose", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand SaveCommand = new RoutedUICommand("Save", "Save", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand ImportCommand = new RoutedUICommand("Import", "Import", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand ExportProfile = new RoutedUICommand("Export Profile", "Export Profile", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand UploadCommand = new RoutedUICommand("Upload", "Upload", typeof(System.Windows.Forms.UserControl));
        public static RoutedUICommand UnselectCommand = new RoutedUICommand("Unselect", "Unselect", typeof(System.Windows.Forms.UserControl));
    }

    public partial class ProfilesView : UserControl
    {
        /// <summary>
        /// Event name recorded by the telemetry manager after a successful upload.
        /// </summary>
        const string HwBotUsed = "HWBOT";
        private IProfiles viewModel;
        /// <summary>
        /// Resolved on first use in DisplayMessageBox, then shared by every ProfilesView and by the
        /// static CompareOnline path.
        /// </summary>
        private static Managers.IInputManager inputManager;
        private static Managers.IMessageBox msgBox;

        public ProfilesView()
        {
            InitializeComponent();
          
            if (DesignerManager.InteractiveMode)
            {
                viewModel = IoC.Resolve<IProfiles>();
                viewModel.Initialize();
                this.DataContext = viewModel;
                // The handler is static, so this subscription holds no reference to the view
                // instance.
                viewModel.ProfileUploadStatus += new Action<Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus>(UploadStatusMessageBox);
            }
        }

        /// <summary>
        /// Only Success also records the telemetry event, with value 1, and a status not listed
        /// shows nothing. Each case passes an empty help topic, so DisplayMessageBox uses the plain
        /// OK box.
        /// </summary>
        private static void UploadStatusMessageBox(Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus status)
        {
            switch (status)
            {
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.Success:
                    Managers.ITelemetryManager telemetryManager = IoC.Resolve<Managers.ITelemetryManager>();
                    telemetryManager.RecordEvent(HwBotUsed, 1);
                    DisplayMessageBox("Upload Succeeded", "The profile has been uploaded to HWBOT. Please check your open browser to view this submission.", string.Empty);
                    break;
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.ErrorInvalidResultEntry:
                    DisplayMessageBox("Upload Error", "Profile you are trying to upload is invalid.", string.Empty);
                    break;
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.ErrorNoConnection:
                    DisplayMessageBox("Upload Error", "Your profile was not uploaded as no network connection was detected. Please check your network connection and try again.", string.Empty);
                    break;
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.ErrorInvalidResultURLProtocol:
                    DisplayMessageBox("Upload Error", "Returned upload URL is not a valid HTTP or HTTPS protocol link.", string.Empty);
                    break;
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.ErrorBrowserNotFound:
                    DisplayMessageBox("Upload Error", "No default browser has been installed and configured.", string.Empty);
                    break;
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.ErrorExceptionOccurred:
                    DisplayMessageBox("Upload Error", "An exception occurred while trying to upload the profile.", string.Empty);
                    break;
                case Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus.ErrorUnexpected:
                    DisplayMessageBox("Upload Error", "An error occurred while trying to upload the profile.", string.Empty);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Compare Online of the benchmarking views, with its status shown here. The benchmarking
        /// view and the compact view share the view model, so the status is taken only around this
        /// call, and only the view clicked shows it.
        /// </summary>
        internal static void CompareOnline(IBenchmarking benchmarking)
        {
            // The adapter drops the mode argument. Removing the same delegate instance afterwards
            // unsubscribes exactly this adapter, so only statuses raised before CompareOnline
            // returns reach the message boxes.
            Action<Intel.Benchmark.SDK.Profile.HwbotProfileUploadStatus, BenchmarkMode> showStatus = (status, mode) => UploadStatusMessageBox(status);
            benchmarking.ProfileUploadStatus += showStatus;
            benchmarking.CompareOnline();
            benchmarking.ProfileUploadStatus -= showStatus;
        }

        /// <summary>
        /// The two services are resolved once and reused. A null or empty help topic gives an
        /// OK-only box; any other value uses the variant with help and passes the topic.
        /// </summary>
        private static void DisplayMessageBox(string caption, string message, string helpTopic)
        {
            if (inputManager == null)
            {
                inputManager = IoC.Resolve<Managers.IInputManager>();
            }

            if (msgBox == null)
            {
                msgBox = IoC.Resolve<Managers.IMessageBox>();
            }

            if (String.IsNullOrEmpty(helpTopic))
            {
                inputManager.MessageBoxOk(
                        msgBox,
                        caption,
                        message,
                        "OK");
            }
            else
            {
                inputManager.MessageBoxOkWithHelp(
                        msgBox,
                        caption,
                        message,
                        "OK", helpTopic);
            }
        }

        private void Row_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            //Prevents the usercontrol from being scrolled when it recieves focus
            e.Handled = true;
        }

        private void Unselect(object sender, ExecutedRoutedEventArgs e)
        {
            viewModel.Unselect();
        }

        private void DeleteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            viewModel.DeleteSelectedProfile();
        }

        private void RenameCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            viewModel.RenameSelectedProfile();
        }

        /// <summary>
        /// SelectedIndex -1 means nothing is selected; then no wait cursor is shown and nothing is
        /// proposed.
        /// </summary>
        private void Propose_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (viewModel != null)
            {
                if (viewModel.SelectedIndex != -1)
                {
                    PerfTune.Managers.CursorManager.StartWaitCursor();
                    ProfileItemViewModel profile = viewModel.Profiles[viewModel.SelectedIndex];
                    if (profile != null)
                    {
                        viewModel.ProposeProfile(profile.Id, false);
                    }
                    PerfTune.Managers.CursorManager.StopWaitCursor();
                }
            }
        }

        /// <summary>
        /// Unlike Propose, the wait cursor starts before any check, so it appears briefly even with
        /// no selection.
        /// </summary>
        private void ExportProfile(object sender, ExecutedRoutedEventArgs e)
        {
            PerfTune.Managers.CursorManager.StartWaitCursor();
            
            if (viewModel != null)
            {
                if (viewModel.SelectedIndex != -1)
                {
                    ProfileItemViewModel profile = viewModel.Profiles[viewModel.SelectedIndex];
                    if (profile != null)
                    {
                        viewModel.ExportProfile(profile.Id);
                    }
                }
            }

            PerfTune.Managers.CursorManager.StopWaitCursor();
        }

        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            viewModel.SaveToProfile();
        }

        private void ImportCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (viewModel != null)
            {
                viewModel.ImportProfile();
            }
        }

        /// <summary>
        /// Uploads by passing the profile's DisplayName, not its Id, to CompareOnline; the status
        /// comes back through ProfileUploadStatus to UploadStatusMessageBox. With 3 profiles, index
        /// 3 does nothing.
        /// </summary>
        private void UploadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PerfTune.Managers.CursorManager.StartWaitCursor();

            if (viewModel != null)
            {
                if (viewModel.SelectedIndex != -1 && viewModel.SelectedIndex < viewModel.Profiles.Count)
                {
                    ProfileItemViewModel profile = viewModel.Profiles[viewModel.SelectedIndex];
                    if (profile != null)
                    {
                        viewModel.CompareOnline(profile.DisplayName);
                    }
                }
            }

            PerfTune.Managers.CursorManager.StopWaitCursor();
        }


        /// <summary>
        /// Requires HWBOT support and an in-range selection: with 3 profiles, indices 0 to 2 enable
        /// upload, while -1 or 3 disable it. A null view model also disables it.
        /// </summary>
        private void UploadCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (viewModel != null)
            {
                if (viewModel.HWBotEnabled && viewModel.SelectedIndex != -1 && viewModel.SelectedIndex < viewModel.Profiles.Count)
                {
                    e.CanExecute = true;
                    return;
                }
            }

            e.CanExecute = false;
        }

        /// <summary>
        /// Enabled for any SelectedIndex other than -1.
        /// </summary>
        private void Propose_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (viewModel != null)
            {
                if (viewModel.SelectedIndex != -1)
                {
                    e.CanExecute = true;
                    return;
                }
            }

            e.CanExecute = false;
        }

        private void ExportProfile_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (viewModel != null)
            {
                if (viewModel.SelectedIndex != -1 && viewModel.SelectedIndex < viewModel.Profiles.Count)
                {
                    e.CanExecute = true;
                    return;
                }
            }

            e.CanExecute = false;
        }

        /// <summary>
        /// Each sort handler passes a fixed key string to OrderChange. The frequency, temperature
        /// and benchmark handlers have empty bodies, so those choices leave the order as it is.
        /// </summary>
        private void Sort_Name(object sender, RoutedEventArgs e)
        {
            viewModel.OrderChange("SortName");
        }

        private void Sort_Score(object sender, RoutedEventArgs e)
        {
            viewModel.OrderChange("SortScore");
        }

        private void Sort_Date(object sender, RoutedEventArgs e)
        {
            viewModel.OrderChange("SortDate");
        }

        private void Sort_Frequency(object sender, RoutedEventArgs e)
        {
        }

        private void Sort_Temperature(object sender, RoutedEventArgs e)
        {
        }

        private void Sort_Benchmark(object sender, RoutedEventArgs e)
        {
        }
    }
}
