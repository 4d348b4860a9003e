/*
 * Owns a native browser request handle and, on release, removes that service type from the browser
 * it belongs to. Only the constructor that takes a browser handle records the browser. An instance
 * built with the parameterless constructor keeps a null browser, so its release makes no native
 * call.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.Contracts;


namespace Intel.ApplicationPairing
{
    public sealed class BrowserRequestHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        readonly BrowserHandle _browserHandle;

        #region Constructors

        internal BrowserRequestHandle(BrowserHandle browserHandle) : base(true)
        {
            // A null or an invalid browser handle both raise ArgumentNullException.
            if( (browserHandle == null) || browserHandle.IsInvalid)
            {
                throw new ArgumentNullException("browserHandle");
            }

            _browserHandle = browserHandle;
        }

        internal BrowserRequestHandle( ) : base(true)
        {
            // parameterless constructor required for marshalling
        }

        #endregion Constructors

        #region SafeHandle

        [ReliabilityContract( System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success )]
        protected override bool ReleaseHandle()
        {
            // A missing, closed or invalid browser cannot take the removal call, so release
            // returns false.
            if ((_browserHandle == null) || _browserHandle.IsInvalid || _browserHandle.IsClosed)
            {
                return false;
            }
            
            IapStatus status = NativeMethods.IapBrowserRemoveServiceType(_browserHandle, handle);

            return IapStatus.NoError == status;
        }
        #endregion SafeHandle

    }
}
