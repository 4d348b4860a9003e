namespace BctCore.DataStructures
{
    /// <summary>
    /// Represents a monitor item
    /// </summary>
    public class MonitorItem
    {
        /// <summary>
        /// Gets or sets the monitor type
        /// </summary>
        public MonitorType Type { get; set; }

        /// <summary>
        /// Gets or sets the monitor id
        /// </summary>
        public uint MonitorId { get; set; }

        /// <summary>
        /// Gets or sets the monitor name
        /// </summary>
        public string MonitorName { get; set; }

        /// <summary>
        /// Gets or sets the value
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Gets or sets the hardware value
        /// </summary>
        public uint HardwareValue { get; set; }
    }
}
