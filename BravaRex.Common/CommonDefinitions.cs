namespace BravaRex.Common
{
    /// <summary>
    /// Names and conversions shared by the hardware services and their callers.
    /// </summary>
    public static class CommonDefinitions
    {
        /// <summary>
        /// Per-core features read and written through the platform framework's per-core providers.
        /// </summary>
        public enum PerCoreFeature
        {
            PCore_CoreRatio,
            ECore_CoreRatio,
            PCore_ComputeOffset,
            ECore_ComputeOffset,
            TargetPstateValue,
            PCore_FrequencyLimit,
            ECore_FrequencyLimit,
            PCore_PL1PL2Limit,
            ECore_PL1PL2Limit,
            C8C9Limits,
            PCore_IccMax,
            PackageTDP,
            Temperature,
            MAX_PERF,
            DESIRED_PERF,
            VOLTAGE,
            TARGET_RATIO,
            PERF_GLBL_CTRL,
            FIXED_CTR_CTRL,
            FIXED_CTR1,
            FIXED_CTR2,
            TIME_STAMP_COUNTER,
            APERF,
            MPERF
        }

        public enum CoreActionsKey
        {
            ParkCores,
            UnparkCores,
            QueryCoreStates
        }

        /// <summary>
        /// Tenths of a kelvin to degrees Celsius, with 2732 as 0 °C.
        /// </summary>
        public static decimal FromDeciKelvinToCelsius(uint deciKelvin)
        {
            return (deciKelvin - 2732m) / 10m;
        }
    }
}
