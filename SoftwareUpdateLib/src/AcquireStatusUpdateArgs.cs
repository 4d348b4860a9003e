using System;

namespace SoftwareUpdateLib
{
    /// <summary>
    /// Arguments containing the status of an update acquisition.
    /// </summary>
    public class AcquireStatusUpdateArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the AcquireStatusUpdateArgs class.
        /// </summary>
        public AcquireStatusUpdateArgs()
        {
        }

        /// <summary>
        /// Gets or sets the status of the update acquisition.
        /// </summary>
        public AcquireStatus Status { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the download to be tracked is indeterminate,
        /// that is, unable to provide a percentage completion report.
        /// </summary>
        public bool Indeterminate { get; set; }

        /// <summary>
        /// Gets or sets the percentage verson of the download completion progress, 
        /// if that value is not indeterminate.
        /// </summary>
        public decimal PercentageComplete { get; set; }

        /// <summary>
        /// Gets or sets a value the rate of the incoming download in bytes-per-second.
        /// </summary>
        public uint DownloadRate { get; set; }
    }
}
