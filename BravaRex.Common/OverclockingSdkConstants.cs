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

        public enum SPEED_OPTIMIZER_RESULT
        {
            ISO_SUCCESS = 0,
            ISO_NOT_ACTIVATED,
            ISO_ACTIVATION_FAILED,
            ISO_OPTIMIZED_PROCESSOR_ALREADY_OPTIMIZED,
            ISO_OVERCLOCKING_DISABLED_IN_BIOS,
            ISO_INVALID_PROCESSOR,
            ISO_VOLTAGE_FAIL_CANCEL,
            ISO_UVP_FAIL_CANCEL,
            ISO_ALREADY_ACTIVATED,
            ISO_EXTREME_ALREADY_ACTIVATED,
            ISO_AI_OPTIMIZER_ALREADY_ACTIVATED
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
