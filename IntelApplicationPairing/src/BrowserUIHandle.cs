/*
 * Owns a native browser UI handle as a SafeHandle that treats 0 and -1 as invalid, and destroys it
 * through the native library when the handle is closed or finalized.
 */
namespace Intel.ApplicationPairing
{
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;
    using Microsoft.Win32.SafeHandles;

    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    internal sealed class BrowserUIHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal BrowserUIHandle()
            : base(true) // handle owned
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // Any status other than NoError reports the release as failed.
            return IapStatus.NoError == NativeMethods.IapBrowserUIDestroy(this.handle);
        }
    }
}
