namespace SoftwareUpdateLib
{
    /// <summary>
    /// Status of an update acquisition.
    /// </summary>
    public enum AcquireStatus
    {
        /// <summary>
        /// No status has been reported.
        /// </summary>
        Unknown,

        /// <summary>
        /// The download request is about to be sent.
        /// </summary>
        SendingRequest,

        /// <summary>
        /// The download is in progress.
        /// </summary>
        Downloading,

        /// <summary>
        /// The download completed.
        /// </summary>
        Completed,

        /// <summary>
        /// The download was cancelled.
        /// </summary>
        Cancelled,

        /// <summary>
        /// The download failed.
        /// </summary>
        Error
    }
}
