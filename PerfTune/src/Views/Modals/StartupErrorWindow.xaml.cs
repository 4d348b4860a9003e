/*
 * Startup error dialog whose view model is resolved from IoC and bound as DataContext; callers set
 * the title and message, and the message is tokenized by the view model into inlines placed in the
 * text block.
 */
using System.Windows;
using StandardTheme;
using BravaRex.Common;
using PerfTune.ViewModels;

namespace PerfTune.Views.Modals
{
    public partial class StartupErrorWindow : CustomWindow
    {
        public StartupErrorWindowViewModel viewModel;

        public StartupErrorWindow()
        {
            InitializeComponent();
            viewModel = IoC.Resolve<StartupErrorWindowViewModel>();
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
            // Clearing before adding makes a repeated call replace the old message.
            MessageTextBlock.Inlines.Clear();
            foreach (var inline in viewModel.TokenizeFormatText())
            {
                MessageTextBlock.Inlines.Add(inline);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void CustomWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
