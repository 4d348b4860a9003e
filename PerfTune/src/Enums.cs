namespace PerfTune
{
    /// <summary>
    /// What the navigation bar offers; each navigation item lists the modes in which it is shown.
    /// </summary>
    public enum NavigationMode
    {
        All,
        Home,
        FQ,
        AcDcActive,
        AcSetup,
        DcSetup,
        StressTesting,
        MidnightCanyon,
        SpeedOptimizer,
        SpeedOptimizerOn,
        VFCurveScan,
        Benchmarking,
        Novice_Benchmarking,
        Novice_HomeView,
        CompactGui,
        AIOC,
        AutoTuning
    }

    /// <summary>
    /// The colour themes; the theme chosen is stored in the registry as its number.
    /// </summary>
    public enum UI_THEME
    {
        INTEL_THEME_UNKNOWN,
        INTEL_THEME_DARK,
        INTEL_THEME_LIGHT,
        INTEL_THEME_OEM
    }

    /// <summary>
    /// Whether the file picker asks for a file to open or a file to save.
    /// </summary>
    public enum FilePickerType
    {
        PickLoad,
        PickSave
    }
}
