namespace PerfTune
{
    /// <summary>
    /// Stored visibility and sort order of a DAP control
    /// </summary>
    public class DapState
    {
        /// <summary>
        /// Lookup key; DapSettingsManager never stores a state with a null or empty Id.
        /// </summary>
        public string Id { get; set; }
        public bool Visible { get; set; }
        public int SortOrder { get; set; }
    }
}
