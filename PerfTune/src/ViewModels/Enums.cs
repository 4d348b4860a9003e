namespace PerfTune.ViewModels
{
    /// <summary>
    /// The page shown in the main display; its name is what the display stores as the last page.
    /// </summary>
    public enum CurrentView
    {
        SystemInfo,
        ManualTuning,
        MidnightCanyon,
        StressTesting,
        Profiles,
        Benchmarking,
        SpeedOptimizer,
        VFCurve,
        AIOC,
        PowerEvents,
        CompactView
    }

    /// <summary>
    /// How the main window is laid out: every area, the monitors alone, or the compact window.
    /// </summary>
    public enum DisplayMode
    {
        All,
        MonitorsOnly,
        CompactGui
    }

    /// <summary>
    /// What a core tile shows: its ratio or its monitors.
    /// </summary>
    public enum CoreTileViewMode
    {
        Ratio,
        Monitors
    }

    /// <summary>
    /// Who started a benchmark run: the benchmark page, or the first or third step of the novice
    /// (compact) flow.
    /// </summary>
    public enum BenchmarkMode
    {
        Invalid,
        Legacy,
        NoviceStep1,
        NoviceStep3
    }

    /// <summary>
    /// The step the AI assist page shows.
    /// </summary>
    public enum AiocStageView
    {
        Start,
        Characterizing,
        Complete,
        Applied
    }

    /// <summary>
    /// The AI assist events that are recorded by telemetry.
    /// </summary>
    public enum AiocTelemetryEvent
    {
        Characterize,
        Apply,
        Failure
    }

    /// <summary>
    /// How the last auto-tune session ended.
    /// </summary>
    public enum AutoTuneResultType
    {
        None,
        Cancelled,
        FailedDefaultTurbo,
        FailedDefaultThermal,
        FailedDefaultOther
    }

    /// <summary>
    /// What a bucket of active-core ratios went through when the buckets were made anew.
    /// </summary>
    public enum BucketRegenerationHint
    {
        None,
        BucketWasMerged
    }

    /// <summary>
    /// The kind of per-core control a set of controls is.
    /// </summary>
    public enum SupportedControlType
    {
    }

    /// <summary>
    /// The property names of the buttons that a control's view model answers.
    /// </summary>
    public static class ButtonNames
    {
        public const string Undo = "Undo";
    }
}
