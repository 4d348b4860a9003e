namespace SoftwareUpdateLib
{
    using System;

    /// <summary>
    /// Arguments containing the final status of an update download.
    /// </summary>
    public class UpdateStatusArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the UpdateStatusArgs class.
        /// </summary>
        public UpdateStatusArgs()
        {
        }
        
        /// <summary>
        /// Gets or sets the status of the downloaded update.
        /// </summary>
        public SoftwareUpdateStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the version number of the associated update payload.
        /// </summary>
        public Version UpdateVersion { get; set; }

        /// <summary>
        /// Gets or sets the date the update was published.
        /// </summary>
        public DateTime UpdateDate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the download to be tracked is indeterminate,
        /// that is, unable to provide a percentage completion report.
        /// </summary>
        public bool Indeterminate { get; set; }

        /// <summary>
        /// Gets or sets the percentage verson of the download completion progress, 
        /// if that value is not indeterminate.
        /// </summary>
        public decimal DownloadCompletionPercentage { get; set; }

        /// <summary>
        /// Gets or sets a value the rate of the incoming download in bytes-per-second.
        /// Reserved for future use.
        /// </summary>
        public uint DownloadRate { get; set; }
    }
}
