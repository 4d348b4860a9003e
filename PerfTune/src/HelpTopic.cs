/*
 * Defines the topic ids that callers pass to HelpManager.ShowHelp. Each value is looked up
 * case-sensitively as an Id in the embedded help map.
 */
namespace PerfTune
{
    public class HelpTopic
    {
        public const string PrimaryHelp = "PrimaryHelp";
        public const string AboutXtu = "AboutXtu";
        public const string StressTest = "StressTest";
        /// <summary>
        /// The lookup uses the string value, which differs from the constant's name.
        /// </summary>
        public const string XmpWarning = "XtuWarning";
        public const string Watchdog = "Watchdog";
        public const string Benchmark = "Benchmark";
        public const string ExportProfiles = "ExportProfiles";
        public const string UploadProfiles = "UploadProfiles";
        public const string ImportProfiles = "ImportProfiles";
        /// <summary>
        /// The value is lower-case, so it matches only a map Id written exactly the same way.
        /// </summary>
        public const string AppprofilePairing = "appprofilepairing";
        public const string VFCurve = "VFCurve";
        public const string ISO = "ISO";
        public const string AIOC = "AIOC"; 
        public const string Compatibility = "Compatibility";
        public const string CoreRatios = "CoreRatios";
        public const string UndervoltProtection = "UndervoltProtection";
        public const string IPFHelp = "IPFHelp";
    }
}
