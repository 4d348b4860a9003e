namespace BctCore.DataStructures
{
    /// <summary>
    /// A helper class to represent Oc Mailbox field
    /// </summary>
    public class OcMailboxItem
    {
         /// <summary>
        /// Gets or sets the Bios name
        /// </summary>
        public string BiosName { get; set; }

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
