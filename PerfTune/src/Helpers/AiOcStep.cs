namespace PerfTune.Helpers
{
    /// <summary>
    /// One step of the AI assist characterization, with its countdown in seconds and the texts the
    /// page shows while it runs.
    /// </summary>
    public class AiOcStep
    {
        public int Duration { get; set; }

        public string Name { get; set; }

        public string Abbreviation { get; set; }

        public string Description { get; set; }

        public string FYI { get; set; }
    }
}
