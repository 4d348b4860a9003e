namespace PerfTune.Managers
{
    /// <summary>
    /// The columns of control values the DAP panel can compare.
    /// </summary>
    public enum DapColumn
    {
        Default,
        Active,
        Boot,
        Proposed
    }

    /// <summary>
    /// The colours that have a default in the colour manager.
    /// </summary>
    public enum DefaultColorKey
    {
        Monitors,
        MonitorWarning,
        MonitorDanger
    }

    /// <summary>
    /// The tuning modes of AC/DC power switching.
    /// </summary>
    public enum ManualTuningMode
    {
        DisplayAC,
        AutoAC,
        AutoDC,
        PowerSwitching
    }

    /// <summary>
    /// Where the system draws its power from.
    /// </summary>
    public enum PowerState
    {
    }
}
