namespace BctCore.DataStructures
{
    using System.Collections.Generic;

    /// <summary>
    /// Used for reporting the icc clock item in transit
    /// </summary>
    public class IccFrequencyMappingItem
    {
        /// <summary>
        /// Gets or sets the display frequency
        /// </summary>
        public decimal DisplayValue { get; set; }

        /// <summary>
        /// Gets or sets the write frequency
        /// </summary>
        public decimal WriteFrequency { get; set; }

        /// <summary>
        /// Gets or sets the match frequencies
        /// </summary>
        public IEnumerable<decimal> MatchFrequencies { get; set; }
    }
}
