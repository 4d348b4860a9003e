namespace PerfTune.Managers
{
    // display value struct for a tuning item. Used by the tuning tab details flyout.

    public struct TuningItemDataDisplay
    {
        /// <summary>
        /// The Id, Name and Tooltip values are copied with the struct, so edits to a copy do not
        /// reach the original.
        /// </summary>
        public string Id { get; set; }                  // control id

        public string Name { get; set; }                // tuning item name

        public string DisplayValue { get; set; }        // the display value - could be a hex value or whatever. 

        public string Tooltip { get; set; }             // tooltip for control
    }
}
