/*
 * Subscribes callbacks to an advertiser's events through native code and unsubscribes them when
 * the handle is released. Create packs the advertised and error callbacks into an events structure
 * and passes it by reference, with a caller context pointer, to the native subscribe call. That
 * call returns the subscription handle through an out parameter. The wrapper then keeps the
 * advertiser handle for the unsubscribe call and the events structure so the callback delegates
 * stay referenced while the subscription lives.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using System.Security;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    internal class AdvertiserSubscription : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// ReleaseHandle needs this to unsubscribe; it stays null until Create succeeds.
        /// </summary>
        AdvertiserHandle _advertiserHandle = null;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        AdvertiserEvents _eventInterface;

        #region Constructor

        private AdvertiserSubscription() : base(true) { }

        #endregion Constructor

        #region SafeHandle

        [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // Without a live advertiser handle the unsubscribe call cannot be made, so release
            // returns false.
            if( (_advertiserHandle == null) || _advertiserHandle.IsInvalid || _advertiserHandle.IsClosed)
            {
                return false;
            }

            IapStatus status = NativeMethods.IapAdvertiserUnsubscribe(_advertiserHandle, handle);
            return IapStatus.NoError == status;
        }
        #endregion SafeHandle

        #region factory
        
        internal static AdvertiserSubscription Create(
           AdvertiserHandle advertiserHandle,
           OnAdvertisedT onAdvertized,
           OnAdvertiseErrorT onError,
           IntPtr context )
        {
            // A null or invalid advertiser handle is rejected before any native call is made.
            if( (advertiserHandle == null) || advertiserHandle.IsInvalid)
            {
                throw new ArgumentNullException("advertiserHandle");
            }

            AdvertiserEvents events = new AdvertiserEvents()
            {
                OnAdvertised = onAdvertized,
                OnError = onError
            };

            AdvertiserSubscription subscription;
            IapStatus status = NativeMethods.IapAdvertiserSubscribe(advertiserHandle, ref events, context, out subscription);
            if( IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // A success status with no subscription returned is treated as an Internal error.
            if( subscription == null) { throw new IapStatusException(IapStatus.Internal); }

            // Both fields are assigned only after the native subscribe has succeeded.
            subscription._advertiserHandle = advertiserHandle;
            subscription._eventInterface = events;
            return subscription;
        }
        #endregion factory
    }
}
