namespace BravaRex.XtuApplication.EvritraUtility
{
    using System;

    /// <summary>
    /// Contract to the maker's overclocking utility. When EvritraUtilitySupported is false, every
    /// other member is unsupported, so callers should check it before reading the other values or
    /// setting the profile level.
    /// </summary>
    public interface IEvritraApp
    {
        /// <summary>
        /// Raised when the overclocking state changes; handlers should re-read OverclockingEnabled
        /// and the profile values rather than cache them.
        /// </summary>
        event Action OcStateChanged;

        //
        // 요약:
        //     Indicates if the Evritra utility is present on this system. If it is, then OEM
        //     Overclocking is enabled. Gets a value indicating whether [overclocking enabled].
        //     If it isn't, then all the below properties and methods are not supported.
        //
        // Value:
        //     true if [evritra utility supported]; otherwise, false.
        bool EvritraUtilitySupported { get; }

        //
        // 요약:
        //     Gets a value indicating whether [watchdog recovery].
        //
        // Value:
        //     true if [watchdog recovery]; otherwise, false.
        bool WatchdogRecovery { get; }

        //
        // 요약:
        //     Gets a value indicating whether [overclocking enabled].
        //
        // Value:
        //     true if [overclocking enabled]; otherwise, false.
        bool OverclockingEnabled { get; }

        //
        // 요약:
        //     Maximum OC profile level
        int MaximumProfileLevel { get; }

        //
        // 요약:
        //     Get the selected OC profile level.
        int OcProfileLevel { get; set; }

        //
        // 요약:
        //     Current CPU frequency
        decimal CpuFrequency { get; }
    }
}
