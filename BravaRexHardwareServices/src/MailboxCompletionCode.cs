using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Describes the completion codes from a OC Mailbox command.
    /// The Command Completion Code (CC) indicates the status of the completed mailbox command.
    /// After the mailbox has been accessed, CC will be non-zero if an error occurred.
    /// </summary>
    public enum MailboxCompletionCode
    {
        Pass = 0,
        OCLocked = 1,
        UnsupportedDomain = 2,
        RatioExceedsLimits = 3,
        VoltageExceedsMax = 4,
        OCNotSupported = 5,
        FIVRError = 6,
        IccMaxInvalid =7,
        /// <summary>
        /// The CMD (Bits[7:0])/ Param1 settings of the OC MAILBOX_INTERFACE register
        /// indicates that the host is trying to read or write a setting that is locked.
        /// </summary>
        IllegalCommandSelectedInParam1 = 0x8,
        InvalidAVXLevel = 0x9,
        RuntimeMemoryDisabled = 0xa, 
        //Values not defined in the specification
        InvalidMemControllerId = 0xb, 
        InvalidParam = 0x10, 
        VoltageExceedsLimit = 0x12,
        UndervoltProtection=0x13,
        UnrecognizedCommand = 0x1F, 
        //Internal codes used for deciding SetMutipleCoreFrequency commadn
        UnsupportedCmd = 0xFE,
        MailboxFailure = 0xFF
    }

    /// <summary>
    /// Extensions for MailboxCompletionCodes
    /// </summary>
    public static class MailboxCompletionCodeExtensions
    {
        /// <summary>
        /// Maps a MailboxCompletionCode to a TuningErrorCode.
        /// Less general since MailboxCompletionCodes are failures - the null case is not included.
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static TuningErrorCode ToTuningErrorCode(this MailboxCompletionCode code, bool isClient)
        {
            // Pass maps to Success even though the summary calls every code a failure, so a zero
            // completion code never reports an error.
            switch (code)
            {
                case MailboxCompletionCode.Pass:
                    return TuningErrorCode.Success;
                case MailboxCompletionCode.UndervoltProtection:
                    return TuningErrorCode.UndervoltProtectionFault;
                case MailboxCompletionCode.VoltageExceedsLimit:
                    return TuningErrorCode.VoltageSafeguard;
                case MailboxCompletionCode.FIVRError:
                    // The same FIVR code means different things by platform: on a client it maps
                    // to FIVRPluggedIn, otherwise to FIVRUnsupported.
                    return isClient ? TuningErrorCode.FIVRPluggedIn : TuningErrorCode.FIVRUnsupported;
                case MailboxCompletionCode.RatioExceedsLimits:
                    return TuningErrorCode.RatioLimitError;
                //Default in less general than input type necessitates this.
                default:
                    return TuningErrorCode.Failure;
            }
        }
    }
}
