namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Result of an OC Mailbox request made through IPF.
    /// </summary>
    public struct IpfOcMailboxResponse
    {
        /// <summary>
        /// Check IsSuccessful before reading Response; entries may still hold non-zero completion
        /// codes.
        /// </summary>
        public bool IsSuccessful;
        public DataCompletionCode[] Response;
    }
}
