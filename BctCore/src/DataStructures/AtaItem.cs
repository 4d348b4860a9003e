namespace BctCore.DataStructures
{
    /// <summary>
    /// A helper class to represent ata field
    /// </summary>
    public class AtaItem
    {
         /// <summary>
        /// Gets or sets the serial number
        /// </summary>
        public string SerialNum { get; set; }

         /// <summary>
        /// Gets or sets the firmware
        /// </summary>
        public string Firmware { get; set; }

        /// <summary>
        /// Gets or sets the XTU Name
        /// </summary>
        public string XtuName { get; set; }

        /// <summary>
        /// Gets or sets the value
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// Gets or sets the display value
        /// </summary>
        public string DisplayValue { get; set; }
    }
}
