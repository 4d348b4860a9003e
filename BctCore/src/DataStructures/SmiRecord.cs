namespace BctCore.DataStructures
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// class holding data for SMI recording
    /// </summary>
    public class SmiRecord
    {
        /// <summary>
        /// Gets or sets the returning data from the call
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "No")]
        public byte[] OutputData { get; set; }

        /// <summary>
        /// Gets or sets the data given into the call
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "No")]
        public byte[] InputData { get; set; }

        /// <summary>
        /// Gets or sets the control code calling into SMM
        /// </summary>
        public int ControlCode { get; set; }

        /// <summary>
        /// Gets or sets the return code from the call
        /// </summary>
        public Int64 ReturnValue { get; set; }

        /// <summary>
        /// Gets or sets the ErrorCode from the call
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the port value of the SMI call
        /// </summary>
        public int SmiPortValue { get; set; }
    }
}
