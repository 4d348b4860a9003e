namespace PerfTune.Views.PowerEvents
{
    using System.Windows;
    using StandardTheme;

    /// <summary>
    /// This dialog is shown after the platform has been rebooted.
    /// </summary>
    public partial class CompleteACSetupWindow : CustomWindow
    {
        /// <summary>
        /// Initializes a new instance of the CompleteACSetupWindow class.
        /// </summary>
        public CompleteACSetupWindow()
        {
            this.InitializeComponent();

            // Continue starts false, so closing the window by any means other than the Continue
            // button reads as cancel.
            this.Continue = false;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this dialog is canceled or accepted.
        /// </summary>
        public bool Continue { get; set; }

        /// <summary>
        /// Performs click handling on the Cancel button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset explicitly because Continue has a public setter and may have been set to true
            // before the dialog was shown.
            this.Continue = false;
            this.Close();
        }

        /// <summary>
        /// Performs click handling on the Continue button
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event args</param>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Set this before Close so a caller reading Continue after ShowDialog returns sees
            // true.
            this.Continue = true;
            this.Close();
        }
    }
}
