using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using PerfTune.Interfaces;
using PerfTune.Utilities;

namespace PerfTune.Managers
{
    /// <summary>
    /// Holds the VF curve scan state shared by its view models, and the backup of the active
    /// settings that a chained scan takes before it loads the default profile.
    /// </summary>
    public class VFCurveManager : IVFCurveManager
    {
        private XtuTuningChangeList savedProfile;

        public ExclusiveExecutor VfCurveExecutor { get; } = new ExclusiveExecutor();

        public bool IsScanning { get; set; }

        public bool SaveActiveProfile()
        {
            savedProfile = IoC.Resolve<IManualTuningManager>().GetActiveProfile();
            return savedProfile != null;
        }

        /// <summary>
        /// The backup is used once: it is dropped whether or not the restore succeeds.
        /// </summary>
        public bool RestoreActiveProfile()
        {
            XtuTuningChangeList profile = savedProfile;
            savedProfile = null;
            if (profile == null)
            {
                return false;
            }

            var tuningManager = IoC.Resolve<IManualTuningManager>();
            return tuningManager.ProposeProfile(profile) && tuningManager.ApplyChanges(false, false);
        }

        public void ClearVFCurveProfile()
        {
            savedProfile = null;
        }
    }
}
