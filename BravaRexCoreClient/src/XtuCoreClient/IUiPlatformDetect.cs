using BravaRex.Common;

namespace XtuCoreClient
{
    /// <summary>
    /// Interface for detecting the platform special features
    /// </summary>
    public interface IUiPlatformDetect
    {
        /// <summary>
        /// Returns broad processor family value
        /// </summary>
        ProcessorFamily ProcessorFamily { get; }

        /// <summary>
        /// Detects platform feature HWBOT support
        /// </summary>
        bool IsHWBOTSupported { get; }

        /// <summary>
        /// Detects platform feature MidnightCanyon support
        /// </summary>
        bool IsMidnightCanyonSupported { get; }

        /// <summary>
        /// Detects platform feature for perpoint voltage offset support
        /// </summary>
        bool IsPerPointVoltageOffsetSupported { get; }

        /// <summary>
        /// Detects whether the platform is a client platform
        /// </summary>
        bool IsClient { get; }
    }
}
