namespace PerfTune.ViewModels
{
    /// <summary>
    /// This ViewModel is only required for differences colors.
    /// </summary>
    public class XmpComparisonItem
    {
        /// <summary>
        /// Gets or sets associated knob id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets display name for the knob
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the knob's value for the selected profile
        /// </summary>
        public string ProfileValue { get; set; }

        /// <summary>
        /// Gets or sets the knob's value for the Motherboard
        /// </summary>
        public string BoardValue { get; set; }
        
        /// <summary>
        /// Gets or sets the knob's default value
        /// </summary>
        public string DefaultValue { get; set; }
        
        /// <summary>
        /// Gets or sets the knob's current active value
        /// </summary>
        public string ActiveValue { get; set; }

        /// <summary>
        /// Gets or sets the display order for this item in the list.
        /// </summary>
        public int Order { get; set; }
    }
}
