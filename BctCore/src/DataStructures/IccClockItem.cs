namespace BctCore.DataStructures
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Represents a icc clock item
    /// </summary>
    public class IccClockItem
    {
        /// <summary>
        /// Gets the name of the current control given the control Id
        /// </summary>
        public string ControlName
        {
            // Computed from ControlId on each read and never stored, so it follows any change to
            // the id.
            get { return BravaRex.Common.ControlIdHelper.ControlIdToControlName(this.ControlId); }
        }

        /// <summary>
        /// Gets or sets the Control Id
        /// </summary>
        public uint ControlId { get; set; }

        /// <summary>
        /// Gets or sets the Icc Clock Id
        /// </summary>
        public uint IccClockId { get; set; }

        /// <summary>
        /// Gets or sets the current value
        /// </summary>
        public decimal CurrentValue { get; set; }

        /// <summary>
        /// Gets or sets the current clock value
        /// </summary>
        public ulong CurrentClockValue { get; set; }

        /// <summary>
        /// Gets or sets the boot value
        /// </summary>
        public decimal BootValue { get; set; }

        /// <summary>
        /// Gets or sets the boot clock value
        /// </summary>
        public ulong BootClockValue { get; set; }

        /// <summary>
        /// Gets or sets the match frequencies
        /// </summary>
        public IEnumerable<IccFrequencyMappingItem> MatchFrequencies { get; set; }
    }
}
