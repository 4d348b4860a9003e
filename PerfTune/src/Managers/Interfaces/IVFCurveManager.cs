using PerfTune.Utilities;

namespace PerfTune.Managers
{
    public interface IVFCurveManager
    {
        /// <summary>
        /// Lets one VF curve scan run at a time.
        /// </summary>
        ExclusiveExecutor VfCurveExecutor { get; }

        bool IsScanning { get; set; }

        /// <summary>
        /// Backs up the active settings before a scan loads the default profile.
        /// </summary>
        bool SaveActiveProfile();

        /// <summary>
        /// Proposes and applies the backup taken by SaveActiveProfile.
        /// </summary>
        bool RestoreActiveProfile();

        /// <summary>
        /// Drops the backup.
        /// </summary>
        void ClearVFCurveProfile();
    }
}
