using System.Windows;
using StandardTheme;

namespace PerfTune.Views
{
    /// <summary>
    /// Lists the controls a tuning request failed on; the caller sets a TuningErrorWindowViewModel
    /// as DataContext.
    /// </summary>
    public partial class TuningErrorWindow : CustomWindow
    {
        public TuningErrorWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
