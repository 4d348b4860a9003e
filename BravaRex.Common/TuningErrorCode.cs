using System.Text.RegularExpressions;

namespace BravaRex.Common
{
    /// <summary>
    /// Why a tuning request failed; Success when it did not.
    /// </summary>
    public enum TuningErrorCode
    {
        Success = 0,
        Failure,
        RatioLimitError,
        VoltageSafeguard,
        UndervoltProtectionFault,
        FIVRPluggedIn,
        FIVRUnsupported,
        ControlNotSettable,
        ControlUndefined,
        FailureToApplySetting,
        InvalidControl,
        InvalidDataToWrite,
        IsoActivationFailed,
        NoChangesFromProposal,
        PermissionDenied,
        SetRatiosFailed,
        SettingError,
        UVPViolation,
        UndervoltProtectionEnabled,
        ValueOutOfRange,
        DifferentValuePerCore,
        NoSettings,
        UserCanceled
    }

    public static class TuningErrorCodeExtensions
    {
        /// <summary>
        /// The code that says more of two codes: any failure over Success, and a named failure
        /// over the general Failure; between two named failures the first is kept.
        /// </summary>
        public static TuningErrorCode SelectMostSpecific(this TuningErrorCode code, TuningErrorCode other)
        {
            if (code == TuningErrorCode.Success || (code == TuningErrorCode.Failure && other != TuningErrorCode.Success))
            {
                return other;
            }

            return code;
        }

        public static bool IsSuccess(this TuningErrorCode code)
        {
            return code == TuningErrorCode.Success;
        }

        /// <summary>
        /// The code's name in words, "ValueOutOfRange" giving "Value Out Of Range".
        /// </summary>
        public static string ToErrorName(this TuningErrorCode code)
        {
            return Regex.Replace(code.ToString(), "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }
    }
}
