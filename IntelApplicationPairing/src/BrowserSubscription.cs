/*
 * Subscribes four callbacks to a native browser, covering errors and services added, removed and
 * updated, and unsubscribes them when the handle is released. Create gathers the delegates into an
 * events structure and passes it by reference, with a context pointer, to the native subscribe
 * call, which returns the subscription through an out parameter. Only after that succeeds are the
 * events structure and browser handle stored on the wrapper. The first keeps the delegates
 * referenced while native code can call them; the second is needed for the unsubscribe call.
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
    internal sealed class BrowserSubscription : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Null until Create succeeds; while it is null, ReleaseHandle makes no native call.
        /// </summary>
        private BrowserHandle _browserHandle = null;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private BrowserEvents _eventInterface;

        #region Constructor

        internal BrowserSubscription() : base(true) { }

        #endregion Constructor

        #region SafeHandle

        [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // If the browser is missing, invalid or closed, release returns false and does not
            // unsubscribe.
            if ( (_browserHandle == null) || _browserHandle.IsInvalid || _browserHandle.IsClosed)
            {
                return false;
            }
            
            IapStatus status = NativeMethods.IapBrowserUnsubscribe( _browserHandle, handle );
            return IapStatus.NoError == status;
        }
        #endregion SafeHandle

        #region factory
        public static BrowserSubscription Create(
            BrowserHandle browserHandle,
            OnBrowseErrorT onBrowseError,
            OnServiceAddedT onServiceAdded,
            OnServiceRemovedT onServiceRemoved,
            OnServiceUpdatedT onServiceUpdated,
            IntPtr context )
        {
            // Both a null and an invalid browser handle raise ArgumentNullException.
            if( (browserHandle == null) || browserHandle.IsInvalid)
            {
                throw new ArgumentNullException("browserHandle");
            }

            BrowserEvents events = new BrowserEvents()
            {
                OnError = onBrowseError,
                OnServiceAdded = onServiceAdded,
                OnServiceRemoved = onServiceRemoved,
                OnServiceUpdated = onServiceUpdated
            };

            BrowserSubscription subscription;
            IapStatus status = NativeMethods.IapBrowserSubscribe( browserHandle, ref events, context, out subscription );
            if( IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // NoError with no handle returned becomes an Internal status exception.
            if( subscription == null) { throw new IapStatusException(IapStatus.Internal); }

            subscription._eventInterface = events;
            subscription._browserHandle = browserHandle;

            return subscription;
        }

        #endregion factory

    }
}
