namespace PerfTune.Views.PowerEvents
{
    using System.Windows;
    using StandardTheme;

    /// <summary>
    /// Provides the dialog to display to inform the user that they should connect the power source to the device before clicking continue
    /// </summary>
    public partial class CompleteDCSetupWindow : CustomWindow
    {
        /// <summary>
        /// Initializes a new instance of the CompleteDCSetupWindow class.
        /// </summary>
        public CompleteDCSetupWindow()
        {
            this.InitializeComponent();
            // Closing the window without pressing a button leaves this false, the same as cancel.
            this.Continue = false;
        }

        /// <summary>
        /// Gets or sets whether the user decided to continue
        /// </summary>
        public bool Continue { get; set; }       

        /// <summary>
        /// Called when the user hits continue
        /// </summary>
        /// <param name="sender">Sender button</param>
        /// <param name="e">Click args</param>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the caller can read it once the dialog has returned.
            this.Continue = true;
            this.Close();
        }

        /// <summary>
        /// Called when the user hits cancel
        /// </summary>
        /// <param name="sender">Sender button</param>
        /// <param name="e">Click args</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Continue = false;
            this.Close();
        }
    }
}
