namespace SoftwareUpdateLib
{
    /// <summary>
    /// Final status of an update download.
    /// </summary>
    public enum SoftwareUpdateStatus
    {
    }
}
