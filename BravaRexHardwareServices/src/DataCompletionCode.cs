namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Utility used for grouping paired messages in IIpfService's GetMailboxValue output.
    /// </summary>
    /// <remarks>
    /// If the message doesn't succeed in IPF, each field will still be populated with the actual 
    /// values, meaning the values should appear to the user as-is. We do not want to lie
    /// about what response IPF gave back when giving error information.
    /// </remarks>
    public struct DataCompletionCode
    {
        /// <summary>
        /// Data and CompletionCode keep exactly what IPF returned, even when CompletionCode is
        /// non-zero.
        /// </summary>
        public uint Data;
        public uint CompletionCode;
    }
}
