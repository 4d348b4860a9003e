/*
 * Lists MCHBAR register names as a uint enum and declares a service that reads or writes one of
 * them at a width in bytes chosen by the caller.
 */
namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Members take implicit ordinals 0 through 42 in declaration order. For example,
    /// SystemMemoryPreTimingsCh0 is 11 and SystemMemorySchedulerTimingsADLMc0Ch0 is 33, so
    /// inserting a member anywhere but the end shifts every later value.
    /// </summary>
    public enum MchBarOffset : uint
    {
        TurboGraphicsPerfStatus = 0,
        DDRHighMemFreq,
        ShortTurboPowerLimit,
        ExtendedTurboPowerLimit,
        GraphicsPerfLimit,
        GraphicsTccOffset,
        GraphicsTurboRatioLimit,
        BiosMailboxInterfaceRegister,
        BiosMailboxDataRegister,
        ReferenceClockFrequency,
        SystemAgentVoltage,
        SystemMemoryPreTimingsCh0,
        SystemMemoryPreTimingsCh1,
        SystemMemoryOdtTimingsCh0,
        SystemMemoryOdtTimingsCh1,
        SystemMemorySchedulerTimingsCh0RKL,
        SystemMemorySchedulerTimingsCh1RKL,
        SystemMemorySchedulerTimingsCh0CML,
        SystemMemorySchedulerTimingsCh1CML,
        SystemMemoryRefreshTimingsCh0,
        SystemMemoryRefreshTimingsCh1,
        /// <summary>
        /// The ADL pre-timing entries come in Lower/Upper pairs for each Mc/Ch combination, so each
        /// combination occupies two consecutive values here.
        /// </summary>
        SystemMemoryPreTimingsLowerADLMc0Ch0,
        SystemMemoryPreTimingsUpperADLMc0Ch0,
        SystemMemoryPreTimingsLowerADLMc0Ch1,
        SystemMemoryPreTimingsUpperADLMc0Ch1,
        SystemMemoryPreTimingsLowerADLMc1Ch0,
        SystemMemoryPreTimingsUpperADLMc1Ch0,
        SystemMemoryPreTimingsLowerADLMc1Ch1,
        SystemMemoryPreTimingsUpperADLMc1Ch1,
        SystemMemoryOdtTimingsADLMc0Ch0,
        SystemMemoryOdtTimingsADLMc0Ch1,
        SystemMemoryOdtTimingsADLMc1Ch0,
        SystemMemoryOdtTimingsADLMc1Ch1,
        SystemMemorySchedulerTimingsADLMc0Ch0,
        SystemMemorySchedulerTimingsADLMc0Ch1,
        SystemMemorySchedulerTimingsADLMc1Ch0,
        SystemMemorySchedulerTimingsADLMc1Ch1,
        SystemMemoryRefreshTimingsADLMc0Ch0,
        SystemMemoryRefreshTimingsADLMc0Ch1,
        SystemMemoryRefreshTimingsADLMc1Ch0,
        SystemMemoryRefreshTimingsADLMc1Ch1,
        SystemMemoryMcInitStateADLMc0Ch0,
        SystemMemoryMcInitStateADLMc1Ch0
    }

    /// <summary>
    /// Both methods take the register by enum name plus a width in bytes, and writes also return a
    /// uint.
    /// </summary>
    public interface IMchBarService
    {
        uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes);
        uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes);
    }
}
