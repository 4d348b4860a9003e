/*
 * Owns a native browser handle and destroys it through the native destroy call on release,
 * reporting success only for NoError. Request and subscription wrappers hold this handle and check
 * that it is open before using it.
 */
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

namespace Intel.ApplicationPairing
{
    internal sealed class BrowserHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        internal BrowserHandle() : base(true) { }

        #region SafeHandle

        [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return IapStatus.NoError == NativeMethods.IapBrowserDestroy(handle);
        }
        #endregion SafeHandle
    }
}
