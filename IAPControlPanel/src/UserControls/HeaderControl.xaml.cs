namespace IAPControlPanel.UserControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Represents a simple header for the application with a title and subtitle.
    /// </summary>
    public partial class HeaderControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the HeaderControl class.
        /// </summary>
        public HeaderControl()
        {
            // Must run before Title or Subtitle are used, because both read the named TextBlocks.
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the title for the header.
        /// </summary>
        public string Title
        {
            get
            {
                // The text lives in the TextBlock, not in a dependency property, so Title can be
                // set but cannot be the target of a binding.
                return this.TitleTextblock.Text;
            }

            set
            {
                this.TitleTextblock.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets the subtitle for the header.
        /// </summary>
        public string Subtitle
        {
            get
            {
                return this.SubtitleTextblock.Text;
            }

            set
            {
                this.SubtitleTextblock.Text = value;
            }
        }
    }
}
