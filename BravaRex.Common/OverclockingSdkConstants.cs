using System;
using BravaRex.Common;

namespace IntelOverclockingSDK.Common
{
    /// <summary>
    /// Sentinel values of the overclocking SDK and the results of a speed-optimizer request.
    /// </summary>
    public static class Constants
    {
        /// <summary>A value that was not given (an update-record field left empty).</summary>
        public const uint TuningControlUndefinedValue = 0xFFFFFFFF;

        /// <summary>A control value that switches its feature off; never clipped to a range.</summary>
        public const uint TuningControlDisabledValue = 0xFFFFFFFE;

        public const uint TuningControlZeroValue = 0;

        /// <summary>A control value that lifts its limit; like the two above, never clipped to a range.</summary>
        public const uint TuningControlUnlimitedValue = 0xFFFFFFFD;

        /// <summary>What the GUI shows for a value it cannot give, such as cores that differ.</summary>
        public const string TuningControlUndefinedDisplayValue = "--";

        /// <summary>A monitor value that was not read, and what the GUI shows for it.</summary>
        public const uint MonitorUndefinedValue = 0xFFFFFFFF;

        public const string MonitorUndefinedStringValue = "--";

        /// <summary>
        /// The engine's codes, each followed by the names the GUI's three generations give it
        /// (the speed-optimizer manager's, the advanced view's, the compact view's). A state read
        /// answers ISO_ALREADY_ACTIVATED (or its extreme or AI form) while ISO is on and
        /// ISO_ACTIVATION_FAILED while it is off; a turn-off answers ISO_SUCCESS, ISO_NOT_ACTIVATED
        /// when ISO was off, or NO_PRE_ISO_PROFILE when no values from before ISO were kept.
        /// </summary>
        public enum SPEED_OPTIMIZER_RESULT
        {
            ISO_SUCCESS = 0,
            SUCCESS = ISO_SUCCESS,
            ISO_RESULT_SUCCESS = ISO_SUCCESS,
            IS_OPTIMIZED = ISO_SUCCESS,
            ISO_NOT_ACTIVATED = 1,
            ISO_OFF = ISO_NOT_ACTIVATED,
            ISO_RESULT_REDUNDANT = ISO_NOT_ACTIVATED,
            NOT_OPTIMIZED = ISO_NOT_ACTIVATED,
            ISO_ACTIVATION_FAILED = 2,
            ISO_RESULT_ERROR_NOT_TUNABLE = ISO_ACTIVATION_FAILED,
            UNSPECIFIED_FAILURE = ISO_ACTIVATION_FAILED,
            ISO_OPTIMIZED_PROCESSOR_ALREADY_OPTIMIZED = 3,
            ISO_RESULT_ALREADY_OPTIMIZED = ISO_OPTIMIZED_PROCESSOR_ALREADY_OPTIMIZED,
            ISO_OVERCLOCKING_DISABLED_IN_BIOS = 4,
            NON_TUNABLE = ISO_OVERCLOCKING_DISABLED_IN_BIOS,
            ISO_RESULT_ERROR_NO_TURBO = ISO_OVERCLOCKING_DISABLED_IN_BIOS,
            MULTIPLIER_FAILURE = ISO_OVERCLOCKING_DISABLED_IN_BIOS,
            ISO_INVALID_PROCESSOR = 5,
            ISO_UNSUPPORTED = ISO_INVALID_PROCESSOR,
            ISO_RESULT_INVALID = ISO_INVALID_PROCESSOR,
            NOT_SUPPORTED = ISO_INVALID_PROCESSOR,
            ISO_VOLTAGE_FAIL_CANCEL = 6,
            ISO_UVP_FAIL_CANCEL = 7,
            FAILED_UVP = ISO_UVP_FAIL_CANCEL,
            ISO_RESULT_ERROR_UNDERVOLT_PROTECTION = ISO_UVP_FAIL_CANCEL,
            UNDERVOLT_FAILURE = ISO_UVP_FAIL_CANCEL,
            ISO_ALREADY_ACTIVATED = 8,
            ISO_ON = ISO_ALREADY_ACTIVATED,
            ALREADY_ON = ISO_ALREADY_ACTIVATED,
            ISO_RESULT_ALREADY_OPTIMIZED_SAFE = ISO_ALREADY_ACTIVATED,
            ALREADY_OPTIMIZED = ISO_ALREADY_ACTIVATED,
            ISO_EXTREME_ALREADY_ACTIVATED = 9,
            EXT_OPT_LOAD = ISO_EXTREME_ALREADY_ACTIVATED,
            ISO_RESULT_ALREADY_OPTIMIZED_EXTREME = ISO_EXTREME_ALREADY_ACTIVATED,
            ISO_AI_OPTIMIZER_ALREADY_ACTIVATED = 10,
            NO_PRE_ISO_PROFILE = 11,
            IA_CORE_ONLY = 12
        }
    }

    public static class IsoTypeExtensions
    {
        /// <summary>
        /// The service-information key that says whether this ISO type is supported.
        /// </summary>
        public static string ToServiceInformationKey(this IsoType isoType)
        {
            switch (isoType)
            {
                case IsoType.Iso:
                    return "IsIsoSupported";
                case IsoType.IsoExtreme:
                    return "IsIsoSupportedExtreme";
                case IsoType.AiOptimizer:
                    return "IsIsoSupportedAiOptimizer";
                default:
                    throw new ArgumentOutOfRangeException(nameof(isoType), isoType, "No ISO support key");
            }
        }

        /// <summary>
        /// What a request for an ISO type that is already active reports.
        /// </summary>
        public static Constants.SPEED_OPTIMIZER_RESULT ToAlreadyActivatedResult(this IsoType isoType)
        {
            switch (isoType)
            {
                case IsoType.IsoExtreme:
                    return Constants.SPEED_OPTIMIZER_RESULT.ISO_EXTREME_ALREADY_ACTIVATED;
                case IsoType.AiOptimizer:
                    return Constants.SPEED_OPTIMIZER_RESULT.ISO_AI_OPTIMIZER_ALREADY_ACTIVATED;
                default:
                    return Constants.SPEED_OPTIMIZER_RESULT.ISO_ALREADY_ACTIVATED;
            }
        }

        /// <summary>
        /// The ISO type whose already-activated result this is; false for any other result.
        /// </summary>
        public static bool FromAlreadyActivatedResult(this Constants.SPEED_OPTIMIZER_RESULT result, out IsoType isoType)
        {
            isoType = result == Constants.SPEED_OPTIMIZER_RESULT.ISO_EXTREME_ALREADY_ACTIVATED ? IsoType.IsoExtreme
                : result == Constants.SPEED_OPTIMIZER_RESULT.ISO_AI_OPTIMIZER_ALREADY_ACTIVATED ? IsoType.AiOptimizer
                : result == Constants.SPEED_OPTIMIZER_RESULT.ISO_ALREADY_ACTIVATED ? IsoType.Iso : IsoType.Unknown;
            return isoType != IsoType.Unknown;
        }

        /// <summary>
        /// True for a state read that finds some ISO type on.
        /// </summary>
        public static bool IndicatesISOIsOn(this Constants.SPEED_OPTIMIZER_RESULT result)
        {
            return result.FromAlreadyActivatedResult(out _);
        }

        /// <summary>
        /// True when turning ISO on or off went through.
        /// </summary>
        public static bool IndicatesISOAppliedSuccessfully(this Constants.SPEED_OPTIMIZER_RESULT result)
        {
            return result == Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS;
        }

        /// <summary>
        /// True for the failures that end before anything was activated or that discard what they
        /// proposed, so the settings in place before the request still stand.
        /// </summary>
        public static bool IndicatesISOFailedCleanly(this Constants.SPEED_OPTIMIZER_RESULT result)
        {
            return result == Constants.SPEED_OPTIMIZER_RESULT.ISO_INVALID_PROCESSOR
                || result == Constants.SPEED_OPTIMIZER_RESULT.ISO_VOLTAGE_FAIL_CANCEL
                || result == Constants.SPEED_OPTIMIZER_RESULT.ISO_OVERCLOCKING_DISABLED_IN_BIOS
                || result == Constants.SPEED_OPTIMIZER_RESULT.ISO_OPTIMIZED_PROCESSOR_ALREADY_OPTIMIZED;
        }
    }
}
