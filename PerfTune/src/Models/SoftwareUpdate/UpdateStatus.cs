namespace PerfTune.Models.SoftwareUpdate
{
    /// <summary>
    /// Where the check for a newer version of the program stands.
    /// </summary>
    public enum UpdateStatus
    {
        None,
        Checking,
        UpToDate,
        Available,
        Ignored,
        CheckError
    }
}
