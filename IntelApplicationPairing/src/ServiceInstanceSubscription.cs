/*
 * Holds the native registration that delivers property-change callbacks for a service instance.
 * Create subscribes a PropertyEvents struct through the native library and records the instance
 * pointer and the struct. ReleaseHandle unsubscribes using that pointer.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;
    using Microsoft.Win32.SafeHandles;

    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    internal sealed class ServiceInstanceSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Keeps the callback delegate reachable for as long as this subscription object is
        /// reachable.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
        private PropertyEvents _eventInterface;
        private IntPtr _serviceInstance;

        internal ServiceInstanceSubscription()
            : base(true) // handle owned
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // Uses the pointer recorded by Create, and only a NoError status counts as a
            // successful release.
            IapStatus status = NativeMethods.IapServiceInstanceUnsubscribe(_serviceInstance, this.handle);

            return IapStatus.NoError == status;
        }

        public static ServiceInstanceSubscription Create(IntPtr serviceInstance, OnPropertyChangedT onPropertyChanged, IntPtr context)
        {
            if (IntPtr.Zero == serviceInstance)
            {
                throw new ArgumentNullException("serviceInstance");
            }

            PropertyEvents eventInterface;
            eventInterface.OnPropertyChanged = onPropertyChanged;

            ServiceInstanceSubscription subscription;
            // The context pointer is passed to the native call unchanged; ServiceInstance passes
            // zero.
            IapStatus status = NativeMethods.IapServiceInstanceSubscribe(serviceInstance, ref eventInterface, context, out subscription);

            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // A NoError status without a wrapper is reported as Internal.
            if (null == subscription)
            {
                throw new IapStatusException(IapStatus.Internal);
            }

            // These fields are set only after both checks pass, so any subscription that Create
            // returns holds the pointer ReleaseHandle needs.
            subscription._serviceInstance = serviceInstance;
            subscription._eventInterface = eventInterface;
            return subscription;
        }
    }
}
