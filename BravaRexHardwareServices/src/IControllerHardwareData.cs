namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Data class containing information about a specific controller as exposed by IPF.
    /// IPF is the source of truth for positive FanControllerIds.
    /// </summary>
    public interface IControllerHardwareData
    {
        /// <summary>
        /// Positive ids come from IPF, so callers should not invent their own.
        /// </summary>
        uint FanControllerId { get; }
        bool Automatic { get; }
        decimal ManualDutyCycle { get; }
    }
}
