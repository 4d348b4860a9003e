using System;
using System.Windows;
using PerfTune.Managers;
using PerfTune.ViewModels;
using PerfTune.Views.Modals;

namespace PerfTune.Views
{
    /// <summary>
    /// Shows each prompt in a new XtuMessageBox over the main window and waits for it to close.
    /// Prompts also come from worker threads, so the window is always shown on the UI thread.
    /// </summary>
    public class XtuMessageBoxWrapper : IMessageBox
    {
        public bool? PromptYesNo(string caption, string message, string yesCaption, string noCaption, bool showCancel = false)
        {
            return Show(viewModel => viewModel.PromptYesNo(caption, message, yesCaption, noCaption, showCancel)).Result;
        }

        public void PromptOk(string caption, string message, string okayCaption, string automationId = null)
        {
            Show(viewModel =>
            {
                if (automationId == null)
                {
                    viewModel.PromptOk(caption, message, okayCaption);
                }
                else
                {
                    viewModel.PromptOk(caption, message, okayCaption, automationId);
                }
            });
        }

        public void PromptOkWithHelp(string caption, string message, string okayCaption, string helpTopic)
        {
            Show(viewModel => viewModel.PromptOkWithHelp(caption, message, okayCaption, helpTopic));
        }

        public bool? PromptCheckbox(string caption, string message, string checkboxMessage, string okayCaption, string automationId = null)
        {
            return Show(viewModel =>
            {
                if (automationId == null)
                {
                    viewModel.PromptCheckBox(caption, message, checkboxMessage, okayCaption);
                }
                else
                {
                    viewModel.PromptCheckBox(caption, message, checkboxMessage, okayCaption, automationId);
                }
            }).IsChecked;
        }

        private static XtuMessageBox Show(Action<XtuMessageBoxViewModel> prompt)
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // A fresh view model per prompt, so no caption, check box or automation id of an
                // earlier prompt is left over. The help file ships with the program.
                var viewModel = new XtuMessageBoxViewModel { HelpLinkVisibilityResource = true };
                prompt(viewModel);

                var window = new XtuMessageBox(viewModel);
                Window owner = Application.Current.MainWindow;
                if (owner != null && owner.IsVisible)
                {
                    window.Owner = owner;
                }

                window.ShowDialog();
                return window;
            });
        }
    }
}
