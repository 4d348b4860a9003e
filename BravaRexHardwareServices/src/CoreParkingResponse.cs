namespace BravaRex.HardwareServices
{    
    /// <summary>
    /// Generic, to open the option for this to be multi-features.
    /// </summary>
    public struct CoreParkingResponse
    {
        public bool IsSuccessful;
        /// <summary>
        /// One string per requested core index, filled only as far as the service reports.
        /// </summary>
        public string[] Status;
    }
}
