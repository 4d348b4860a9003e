using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Core park status that an index may be - convert to uint to pass into encode parameters.
    /// </summary>
    public enum CoreParkingStatus : uint
    {
        Parked = 0,
        UnParked = 1,
        /// <summary>
        /// Returned if a core is unable to determine its status.
        /// </summary>
        Unknown = 0xDEADBEEF,
    }
}
