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
        FIVRUnsupported
    }
}
