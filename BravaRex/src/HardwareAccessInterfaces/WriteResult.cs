/*
 * Converts write outcomes into tuning error codes, and DontCare counts as success.
 */
using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    public enum WriteResult
    {
        DontCare,
        Success,
        Failure,
        UndervoltProtection
    }

    public static class WriteResultExtensions
    {
        public static TuningErrorCode ToTuningErrorCode(this WriteResult writeResult)
        {
            switch (writeResult)
            {
                // Fall-through: DontCare and Success both report success.
                case WriteResult.DontCare:
                case WriteResult.Success:
                    return TuningErrorCode.Success;
                case WriteResult.Failure:
                    return TuningErrorCode.FailureToApplySetting;
                case WriteResult.UndervoltProtection:
                    return TuningErrorCode.UndervoltProtectionEnabled;
            }
            // Reached for values outside the four members, such as a cast (WriteResult)7, which
            // are reported as failure.
            return TuningErrorCode.FailureToApplySetting;
        }
    }
}
