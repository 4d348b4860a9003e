using System.Windows;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    /// <summary>
    /// The message box that XtuMessageBoxWrapper shows: OK, or Yes/No with an optional Cancel,
    /// an optional check box and an optional help link, as its view model was prompted.
    /// </summary>
    public partial class XtuMessageBox : CustomWindow
    {
        private readonly XtuMessageBoxViewModel viewModel;

        public XtuMessageBox(XtuMessageBoxViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;
            DataContext = viewModel;
        }

        /// <summary>
        /// True after OK or Yes, false after No, null after Cancel or when the window was closed.
        /// </summary>
        public bool? Result { get; private set; }

        public bool IsChecked
        {
            get { return PromptCheckBox.IsChecked == true; }
        }

        /// <summary>
        /// OK and Yes.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HelpLink_Click(object sender, RoutedEventArgs e)
        {
            IoC.Resolve<IHelpManager>().ShowHelp(viewModel.HelpTopic);
        }
    }
}
