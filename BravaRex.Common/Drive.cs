namespace BravaRex.Common
{
    /// <summary>
    /// A drive as the GUI shows it: the service's drive with its model and its place in a RAID
    /// set, whose type is negative when it is not known.
    /// </summary>
    public class Drive : CoreDrive
    {
        public string DriveModel { get; set; }

        public bool IsRaided { get; set; }

        public int RaidSetIndex { get; set; }

        public int RaidSetType { get; set; }
    }
}
