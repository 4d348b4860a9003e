/*
 * Error dialog whose title, message and error list are pushed in by the caller through setters
 * that forward to a view model bound as DataContext. The message is tokenized by the view model
 * into inlines that replace the contents of the message text block, so its formatting comes from
 * the view model rather than from a binding. Button handlers start System Information, open help
 * content or web pages through the process launch library, or close the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using StandardTheme;
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using PerfTune.ViewModels;
using PerfTune.Managers;

namespace PerfTune.Views.Modals
{
    public partial class PlatformErrorWindow : CustomWindow
    {
        /// <summary>
        /// Each window owns its own view model instance, created with the field and bound in the
        /// constructor.
        /// </summary>
        public PlatformErrorWindowViewModel viewModel = new PlatformErrorWindowViewModel();
        public string SystemDialogPath;
        public string SystemDialogHelp;
        public Uri SystemDialogUri;
        public bool ShowSystemDialog = false;

        public PlatformErrorWindow()
        {
            InitializeComponent();
            // Registering the launcher as a singleton lets the link handlers below resolve
            // IProcessLaunchLibrary from IoC.
            IoC.RegisterSingleton(typeof(IProcessLaunchLibrary), typeof(ProcessLaunchLibrary));
            DataContext = viewModel;
        }

        public void SetErrorTitle(string title)
        {
            viewModel.SetErrorTitle(title);
            Title = title;
        }

        public void SetErrorMessage(string message)
        {
            viewModel.SetErrorMessage(message);
            // Clearing first makes a repeated call replace the previous message instead of
            // appending to it.
            MessageTextBlock.Inlines.Clear();
            foreach (var inline in viewModel.TokenizeFormatText())
            {
                MessageTextBlock.Inlines.Add(inline);
            }
        }

        public void SetErrorList(List<string> errors)
        {
            viewModel.SetErrorList(errors);
        }

        private void OpenSystemInformation_OnClick(object sender, RoutedEventArgs e)
        {
            var processLaunchLibrary = new ProcessLaunchLibrary();
            // The returned process is disposed as soon as the block ends; a null result means the
            // launch failed and is only logged.
            using (var process = processLaunchLibrary.LaunchDeelevatedProcess(@"C:\\Windows\\System32\\msinfo32.exe", ""))
            {
                if (process == null)
                {
                    PerfTuneCommon.Logging.LogError("Failed to load System Information");
                }
            }
        }

        private void VBS_Help_OnClick(object sender, RoutedEventArgs e)
        {
            // Topmost is dropped before opening external content so the browser or help window can
            // come up above this dialog.
            this.Topmost = false;
            var url = new Uri("https://support.example/articles/000093813.html");
            var processLaunchLibrary = IoC.Resolve<IProcessLaunchLibrary>();
            processLaunchLibrary.LaunchUriProcess(url);
        }

        private void XTU_Help_OnClick(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
            var helpManager = new HelpManager();
            helpManager.ShowHelp("IPFHelp");
        }

        private void IpfDownloadLink(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
            Uri url;
            url = new Uri("https://support.example/download/826464");
            var ProcessLaunchLibrary = IoC.Resolve<IProcessLaunchLibrary>();
            ProcessLaunchLibrary.LaunchUriProcess(url);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CustomWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
