using System.Linq;
using System.Windows;
using BravaRex.Common;
using PerfTune.Interfaces;
using StandardTheme;

namespace PerfTune.Views.Profiles
{
    /// <summary>
    /// Confirms the import of a profile whose settings have been proposed, listing each control
    /// whose proposed value differs from its active one; ShowDialog returns true when the user
    /// imports it.
    /// </summary>
    public partial class ImportSummaryWindow : CustomWindow
    {
        public ImportSummaryWindow()
        {
            InitializeComponent();
            Changes.ItemsSource = IoC.Resolve<IManualTuningManager>().GetControls()
                .Where(c => c.ActiveValue.Value != c.ProposedValue.Value)
                .ToList();
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
