namespace BravaRex.Core.Client
{
    /// <summary>
    /// A monitor the server offers, with its range and, from the monitor metadata, how to show it
    /// </summary>
    public class ClientMonitor
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public string Units { get; set; }

        /// <summary>
        /// Set only when the metadata gives one
        /// </summary>
        public string FormatString { get; set; }

        public decimal Minimum { get; set; }

        public decimal Maximum { get; set; }
    }
}
