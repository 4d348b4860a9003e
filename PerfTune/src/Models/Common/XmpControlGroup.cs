namespace PerfTune.Models.Common
{
    /// <summary>
    /// The groups an XMP profile's controls are shown in.
    /// </summary>
    public enum XmpControlGroup
    {
        Frequency,
        Voltage,
        PrimaryTiming,
        SecondaryTiming,
        TertiaryTiming
    }
}
