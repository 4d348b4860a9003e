/*
 * Wraps a native advertiser request handle so that disposing or finalizing it removes the request
 * from the advertiser it was added to. Create calls the native add routine, which returns the
 * wrapper through its out parameter, and then stores the owning advertiser handle in it.
 * ReleaseHandle needs that stored advertiser to undo the request.
 */
using System;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    public sealed class AdvertiserRequest : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Set only by Create after a successful add; while it is null, ReleaseHandle makes no
        /// native call.
        /// </summary>
        private AdvertiserHandle _advertiserHandle = null;

        #region Constructors

        internal AdvertiserRequest() : base(true) { }

        #endregion Constructors

        #region SafeHandle

        [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // A missing, invalid or already closed advertiser cannot be passed to the remove call,
            // so release reports failure and skips native code.
            if ((_advertiserHandle == null) || _advertiserHandle.IsInvalid || _advertiserHandle.IsClosed)
            {
                return false;
            }
            
            IapStatus status = NativeMethods.IapAdvertiserRemoveRequest( _advertiserHandle, handle);
            return IapStatus.NoError == status;
        }
        #endregion SafeHandle

        #region factory
        internal static AdvertiserRequest Create(
           AdvertiserHandle advertiser,
           string applicationProtocol,
           int port,
           string instanceName,
           Guid serviceIdentifier)
        {
            // An invalid advertiser raises ArgumentNullException, just as a null one does.
            if ((advertiser == null) || advertiser.IsInvalid)
            {
                throw new ArgumentNullException("advertiser");
            }

            AdvertiserRequest requestHandle;
            IapStatus status = NativeMethods.IapAdvertiserAddRequest(advertiser, applicationProtocol, port, instanceName,
                                                                     serviceIdentifier, out requestHandle);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // A NoError status with no handle returned is turned into an Internal status
            // exception.
            if (requestHandle == null) { throw new IapStatusException(IapStatus.Internal); }

            requestHandle._advertiserHandle = advertiser;
            return requestHandle;
        }

        #endregion factory
    }
}
