/*
 * Registers managed callbacks for listener events on a native listener and holds that registration
 * as an owned handle. Create packs the six delegates for started, stopped, client added, client
 * dropped, progress and error into a ListenerEvents struct, then subscribes through the native
 * library. It then stores the struct and the listener, and ReleaseHandle uses the stored listener
 * to unsubscribe.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;
    using Microsoft.Win32.SafeHandles;

    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    internal sealed class ListenerSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Keeps the callback struct, and so its delegates, reachable for as long as this
        /// subscription object is reachable.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private ListenerEvents _eventInterface;
        private ListenerHandle _listenerHandle;

        internal ListenerSubscription()
            : base(true) // handle owned
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // Without a live listener handle there is nothing to unsubscribe from, so release
            // reports failure and skips the native call.
            if (null == _listenerHandle || _listenerHandle.IsInvalid || _listenerHandle.IsClosed)
            {
                return false;
            }

            IapStatus status = NativeMethods.IapListenerUnsubscribe(_listenerHandle, this.handle);
            return IapStatus.NoError == status;
        }

        public static ListenerSubscription Create(
            ListenerHandle listenerHandle,
            OnStartedT onStarted,
            OnStoppedT onStopped,
            OnClientAddedT onClientAdded,
            OnClientDroppedT onClientDropped,
            OnListenerProgressT onProgress,
            OnListenerErrorT onError,
            IntPtr context)
        {
            Contract.Requires<ArgumentNullException>(null != listenerHandle);
            Contract.Requires<ArgumentNullException>(!listenerHandle.IsInvalid);

            ListenerEvents callbacks;
            callbacks.OnStarted = onStarted;
            callbacks.OnStopped = onStopped;
            callbacks.OnClientAdded = onClientAdded;
            callbacks.OnClientDropped = onClientDropped;
            callbacks.OnProgress = onProgress;
            callbacks.OnError = onError;

            ListenerSubscription subscription;
            // On success the native call returns the new wrapper through subscription. The context
            // pointer is passed to it unchanged.
            IapStatus status = NativeMethods.IapListenerSubscribe(listenerHandle, ref callbacks, context, out subscription);

            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // A NoError status with no wrapper is reported as an Internal error.
            if (null == subscription)
            {
                throw new IapStatusException(IapStatus.Internal);
            }

            subscription._eventInterface = callbacks;
            subscription._listenerHandle = listenerHandle;
            return subscription;
        }
    }
}
