namespace SoftwareUpdateLib.TrustVerification
{
    using System;

    /// <summary>
    /// Native methods needed for trust verification.
    /// </summary>
    internal interface INativeMethods
    {
        /// <summary>
        /// Performs WinVerifyTrust on a file.
        /// </summary>
        /// <param name="hwnd">
        /// Handle to the window that the UI displays. 
        /// </param>
        /// <param name="actionId">
        /// ID of the action being performed. 
        /// </param>
        /// <param name="data">
        /// The WINTRUST_DATA structure.
        /// </param>
        /// <returns>
        /// Status of the verification operation.
        /// </returns>
        WinVerifyTrustReturn CallWinVerifyTrust(IntPtr hwnd, Guid actionId, WinVerifyTrustData data);
    }
}
