namespace BravaRex.Core.Client.Utilities
{
    /// <summary>
    /// Integrity level SIDs are S-1-16 followed by a level number; each step up the scale is 4096,
    /// as with Low 4096 and Medium 8192.
    /// </summary>
    public static class Sid
    {
        /// <summary>
        /// SID which Process Integrity Level: Untrusted
        /// </summary>
        public const string Untrusted = "S-1-16-0";

        /// <summary>
        /// SID which Process Integrity Level: Low
        /// </summary>
        public const string Low = "S-1-16-4096";

        /// <summary>
        /// SID which Process Integrity Level: Medium
        /// </summary>
        public const string Medium = "S-1-16-8192";

        /// <summary>
        /// SID which Process Integrity Level: Medium Plus
        /// </summary>
        public const string MediumPlus = "S-1-16-8448";

        /// <summary>
        /// SID which Process Integrity Level: High
        /// </summary>
        public const string High = "S-1-16-12288";

        /// <summary>
        /// SID which Process Integrity Level: System
        /// </summary>
        public const string System = "S-1-16-16384";

        /// <summary>
        /// SID which Process Integrity Level: Protected Process
        /// </summary>
        public const string ProtectedAccess = "S-1-16-20480";
    }
}
