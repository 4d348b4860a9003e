namespace PerfTune.Views
{
    using System.Windows;
    using PerfTune.Interfaces;
    using StandardTheme;

    /// <summary>
    /// Interaction logic for RestoreProfileWindow.xaml
    /// </summary>
    public partial class RestoreProfileWindow : CustomWindow
    {
        /// <summary>
        /// Initializes a new instance of the RestoreProfileWindow class.
        /// </summary>
        public RestoreProfileWindow()
        {
            // ProfileId is set only by the two buttons, so closing the window any other way leaves
            // it at the enum's default value, which the wrapper then reads.
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets boot profile id.
        /// </summary>
        public RestoreProfileType ProfileId { get; private set; }

        /// <summary>
        /// Sets boot profile to last good profile
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void LastGoodProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // The last-good button maps to AutoTuneStart. Set it before Close so the value is in
            // place when ShowDialog returns.
            this.ProfileId = RestoreProfileType.AutoTuneStart;
            this.Close();
        }

        /// <summary>
        /// Sets boot profile to default profile
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void DefaultProfileButton_Click(object sender, RoutedEventArgs e)
        {
            this.ProfileId = RestoreProfileType.Default;
            this.Close();
        }
    }
}
