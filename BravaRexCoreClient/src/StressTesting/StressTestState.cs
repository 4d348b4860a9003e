namespace BravaRex.Core.Client.StressTesting
{
    /// <summary>
    /// Where a stress run stands. None before a run; Running while it goes; the rest are how it
    /// ended. Auto-tuning also reports a run's outcome with these (FailedTurboProfiles and the
    /// ErrorDetected states are set by its callers).
    /// </summary>
    public enum StressTestState
    {
        None,
        Running,
        Completed,
        Canceled,
        Failed,
        Crashed,
        FrequencyReqdNotMet,
        ThrottleDetected,
        FailedTurboProfiles,
        ErrorDetectedThermal,
        ErrorDetectedOther
    }
}
