/*
 * Declares restore profile kinds and a wrapper method that returns success and hands back the kind
 * through an out parameter.
 */
namespace PerfTune.Interfaces
{
    public enum RestoreProfileType
    {
        None,
        Default,
        AutoTuneStart
    }

    public interface IRestoreProfileWrapper
    {
        bool RestoreProfile(out RestoreProfileType restoreProfile);
    }
}
