namespace PerfTune.Managers
{
    /// <summary>
    /// None is the first member, so an unset ThresholdType reads as None.
    /// </summary>
    public enum ThresholdType
    {
        None,
        Minimum,
        Maximum
    }

    /// <summary>
    /// Interface for Restart Manager. This manager should be used for any data that needs to be saved in 
    /// case a restart occurred while the user is altering the data.
    /// </summary>
    public interface IRestartManager
    {
        void StartOnReboot(bool isRetartRquiredApply);

        void CleanupReboot();

        void CleanupRebootIfNecessary();
    }
}
