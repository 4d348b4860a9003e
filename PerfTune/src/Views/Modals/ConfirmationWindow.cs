using System.Windows;
using System.Windows.Controls;
using StandardTheme;

namespace PerfTune.Views.Modals
{
    /// <summary>
    /// A warning that the caller reads after ShowDialog: Continue when the user went on, Suppress
    /// when the user asked not to be warned again. Closing the window otherwise counts as cancel.
    /// </summary>
    public class ConfirmationWindow : CustomWindow
    {
        public bool Continue { get; private set; }
        public bool Suppress { get; private set; }

        protected void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            Continue = true;
            Close();
        }

        protected void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Continue = false;
            Close();
        }

        protected void SuppressCheckBox_Click(object sender, RoutedEventArgs e)
        {
            Suppress = ((CheckBox)sender).IsChecked == true;
        }
    }
}
