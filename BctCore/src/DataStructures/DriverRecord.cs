namespace BctCore.DataStructures
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// A record used for reporting responses from driver calls
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    public struct DriverRecord
    {
        /// <summary>
        /// Gets or sets the name of the method
        /// </summary>
        public string MethodName { get; set; }

        /// <summary>
        /// Gets or sets the incoming data to a call in string format
        /// </summary>
        public string Input { get; set; }

        /// <summary>
        /// Gets or sets the output of a call in string format (Printable)
        /// </summary>
        public string Output { get; set; }

        /// <summary>
        /// Gets or sets the output data of a CTL call
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "The data type needs to be a byte array, since that is what it is representing.  The source is also a byte array")]
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets the exception
        /// </summary>
        public string Exception { get; set; }

        /// <summary>
        /// Gets or sets the status code
        /// </summary>
        public Int64 StatusCode { get; set; }

        /// <summary>
        /// Gets or sets the error code
        /// </summary>
        public UInt32 ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the number of bytes returned in Data
        /// </summary>
        public Int64 OutputLength { get; set; }

        /// <summary>
        /// Gets or sets the path of the current image when the record was made
        /// </summary>
        public string ImagePath { get; set; }
    }
}
