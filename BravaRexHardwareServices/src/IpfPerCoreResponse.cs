namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Result of a per-core request made through IPF.
    /// </summary>
    public struct IpfPerCoreResponse
    {
        /// <summary>
        /// Data holds one value per core in the request order when IsSuccessful is true.
        /// </summary>
        public bool IsSuccessful;
        public ulong[] Data;
    }
}
