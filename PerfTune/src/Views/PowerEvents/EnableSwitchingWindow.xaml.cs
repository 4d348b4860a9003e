namespace PerfTune.Views.PowerEvents
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using StandardTheme;

    /// <summary>
    /// Window shown to continue power switching after enabling the feature
    /// </summary>
    public partial class EnableSwitchingWindow : CustomWindow
    {
        /// <summary>
        /// Initializes a new instance of the EnableSwitchingWindow class.
        /// </summary>       
        public EnableSwitchingWindow()
        {
            this.InitializeComponent();
            // Stays false if the window is closed any way other than a button, so closing counts
            // as cancel.
            this.ContinueSwitching = false;
            // Lets the XAML bind to this window's own properties, such as IsRestartRequired.
            this.DataContext = this;
           
        }

        /// <summary>
        /// Gets whether the use wants to continue switching
        /// </summary>
        public bool ContinueSwitching { get; private set; }

        /// <summary>
        /// Gets or sets whether a restart is required
        /// </summary>
        public bool IsRestartRequired { get; set; }
        
        /// <summary>
        /// Called when the user hits continue
        /// </summary>
        /// <param name="sender">The sender button</param>
        /// <param name="e">The routed event args</param>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Both "Continue" and "Restart and continue" use this handler, so ContinueSwitching
            // alone does not tell which one was pressed.
            this.ContinueSwitching = true;
            this.Close();
        }

        /// <summary>
        /// Called when teh user hits cancel
        /// </summary>
        /// <param name="sender">The sender button</param>
        /// <param name="e">The routed event args</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContinueSwitching = false;
            this.Close();
        }
    }
}
