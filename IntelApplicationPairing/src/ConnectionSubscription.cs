/*
 * Registers managed callbacks for connection events on a native connection and holds that
 * registration as an owned handle. Create packs the four delegates into a ConnectionEvents struct
 * and subscribes through the native library. It then stores the struct and the connection, and
 * ReleaseHandle uses the stored connection to unsubscribe.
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
    internal sealed class ConnectionSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Holding the callback struct keeps its delegates reachable for as long as this
        /// subscription object is reachable, since native code may still call them.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
        private ConnectionEvents _eventInterface;
        private ConnectionHandle _connectionHandle;

        internal ConnectionSubscription()
            : base(true) // handle owned
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // Unsubscribing needs a live connection handle. If that handle is missing, invalid or
            // already closed, release reports failure without making a native call.
            if (null == _connectionHandle || _connectionHandle.IsInvalid || _connectionHandle.IsClosed)
            {
                return false;
            }

            IapStatus status = NativeMethods.IapConnectionUnsubscribe(_connectionHandle, this.handle);
            return IapStatus.NoError == status;
        }

        public static ConnectionSubscription Create(
            ConnectionHandle connectionHandle,
            OnAuthorizationRequiredT onAuthorizationRequired,
            OnConnectionCompleteT onConnected,
            OnConnectionProgressT onProgress,
            OnConnectionErrorT onError,
            IntPtr context)
        {
            Contract.Requires<ArgumentNullException>(null != connectionHandle);
            Contract.Requires<ArgumentNullException>(!connectionHandle.IsInvalid);

            ConnectionEvents callbacks;
            callbacks.OnAuthorizationRequired = onAuthorizationRequired;
            callbacks.OnConnected = onConnected;
            callbacks.OnProgress = onProgress;
            callbacks.OnError = onError;

            ConnectionSubscription subscription;
            // On success the native call fills subscription with the new wrapper. The context
            // pointer is passed to it unchanged.
            IapStatus status = NativeMethods.IapConnectionSubscribe(connectionHandle, ref callbacks, context, out subscription);

            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // A NoError status without a wrapper is still treated as failure and reported as
            // Internal.
            if (null == subscription)
            {
                throw new IapStatusException(IapStatus.Internal);
            }

            subscription._eventInterface = callbacks;
            subscription._connectionHandle = connectionHandle;
            return subscription;
        }
    }
}
