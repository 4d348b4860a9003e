using System.Windows;
using StandardTheme;

namespace PerfTune.Views.Profiles
{
    /// <summary>
    /// Confirms the import of a profile whose settings have been proposed; ShowDialog returns true
    /// when the user imports it.
    /// </summary>
    public partial class ImportSummaryWindow : CustomWindow
    {
        public ImportSummaryWindow()
        {
            InitializeComponent();
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
