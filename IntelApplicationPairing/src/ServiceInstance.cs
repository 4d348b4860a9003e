/*
 * Wraps a native service instance pointer and exposes its string properties through indexers. It
 * raises OnPropertyChanged when native code reports a property change. The constructor subscribes
 * a callback bound to this object. Property reads and writes go straight to the native library,
 * with an empty namespace used by the one-argument indexer and the named properties. Dispose
 * closes only the subscription.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Security.Permissions;
    using System.Text;

    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public sealed class ServiceInstance : IDisposable
    {
        /// <summary>
        /// This is never zero once the object is constructed, because the constructor rejects zero,
        /// and this class never frees it.
        /// </summary>
        private readonly IntPtr _serviceInstance;
        /// <summary>
        /// Keeps the native registration, and with it the callback delegate, alive until Dispose
        /// closes it.
        /// </summary>
        private ServiceInstanceSubscription _subscription;

        public event EventHandler<PropertyChangedEventArgs> OnPropertyChanged;

        private void NativeOnPropertyChanged(string ns, string propname, string newpropvalue, string oldpropvalue, IntPtr context)
        {
            // Copying the event to a local means that a handler removed on another thread between
            // the check and the call cannot cause a null invocation.
            EventHandler<PropertyChangedEventArgs> handler = this.OnPropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(ns, propname, newpropvalue, oldpropvalue));
            }
        }

        /// <summary>
        /// Construct a ServiceInstance.
        /// </summary>
        /// <param name="serviceInstance">A handle to the native service instance.</param>
        public ServiceInstance(IntPtr serviceInstance)
        {
            if (IntPtr.Zero == serviceInstance)
            {
                throw new ArgumentException("serviceInstance cannot equal IntPtr.Zero");
            }

            _serviceInstance = serviceInstance;

            // The callback is a delegate bound to this object, so no context pointer is needed and
            // zero is passed. A failed subscribe throws IapStatusException out of the constructor.
            _subscription = ServiceInstanceSubscription.Create(_serviceInstance, NativeOnPropertyChanged, IntPtr.Zero);

            // ToString reads two properties from native code, so this trace line can also throw if
            // either read fails.
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "SI created: {0}", this.ToString()));
        }

        public bool IsInvalid
        {
            get
            {
                // Because the constructor rejects zero, this is false for any constructed
                // instance.
                return IntPtr.Zero == _serviceInstance;
            }
        }

        public static implicit operator IntPtr(ServiceInstance si)
        {
            // A null reference converts to IntPtr.Zero, so an instance can be used wherever an
            // IntPtr is expected.
            return null == si ? IntPtr.Zero : si._serviceInstance;
        }

        public string ApplicationProtocol
        {
            get
            {
                return this.IsInvalid ? string.Empty : this[string.Empty, "ApplicationProtocol"];
            }
        }

        public string InstanceName
        {
            get
            {
                return this.IsInvalid ? string.Empty : this[string.Empty, "instanceName"];
            }
        }

        public void Save()
        {
            IapStatus status = NativeMethods.IapServiceInstanceSave(this);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }

        /// <summary>
        /// Reads or writes one property in the given namespace. Assigning null deletes the property
        /// instead of setting it; for example, si["", "x"] = null removes x.
        /// </summary>
        public string this[string ns, string name]
        {
            get
            {
                if (this.IsInvalid)
                {
                    return String.Empty;
                }

                // The builder's capacity of 1025 is passed as the buffer length, and whatever the
                // native call writes into the builder becomes the result.
                StringBuilder value = new StringBuilder(1025);
                int bufferLength = value.Capacity;
                IapStatus status = NativeMethods.IapServiceInstanceGetProperty(this, ns, name, value, ref bufferLength);

                if (IapStatus.NoError != status)
                {
                    // Failures are wrapped, so callers see an InvalidOperationException with the
                    // native status in the inner IapStatusException.
                    throw new InvalidOperationException("failed to get property. see inner exception.", new IapStatusException(status));
                }

                return value.ToString();
            }
            set
            {
                if (this.IsInvalid)
                {
                    throw new InvalidOperationException("service instance is invalid");
                }
                IapStatus status;
                if (null != value)
                {
                    status = NativeMethods.IapServiceInstanceSetProperty(this, ns, name, value);
                }
                else
                {
                    status = NativeMethods.IapServiceInstanceDeleteProperty(this, ns, name);
                }

                if (IapStatus.NoError != status)
                {
                    throw new InvalidOperationException("failed to set property. see inner exception.", new IapStatusException(status));
                }
            }
        }

        /// <summary>
        /// Works the same as the two-argument indexer, with the namespace fixed to the empty
        /// string.
        /// </summary>
        public string this[string name]
        {
            get
            {
                if (this.IsInvalid)
                {
                    return String.Empty;
                }

                StringBuilder value = new StringBuilder(1025);
                int bufferLength = value.Capacity;
                IapStatus status = NativeMethods.IapServiceInstanceGetProperty(this, string.Empty, name, value, ref bufferLength);

                if (IapStatus.NoError != status)
                {
                    throw new InvalidOperationException("failed to get property. see inner exception.", new IapStatusException(status));
                }

                return value.ToString();
            }

            set
            {
                if (this.IsInvalid)
                {
                    throw new InvalidOperationException("service instance is invalid");
                }
                IapStatus status;
                if (null != value)
                {
                    status = NativeMethods.IapServiceInstanceSetProperty(this, string.Empty, name, value);
                }
                else
                {
                    status = NativeMethods.IapServiceInstanceDeleteProperty(this, string.Empty, name);
                }

                if (IapStatus.NoError != status)
                {
                    throw new InvalidOperationException("failed to set property. see inner exception.", new IapStatusException(status));
                }
            }
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            StringBuilder result = new StringBuilder();
            result.Append(this.GetType().ToString());
            result.Append(": ");
            result.Append(this.ApplicationProtocol);
            result.Append(" ");
            result.Append(this.InstanceName);

            return result.ToString();
        }

        /// <summary>
        /// Closing the subscription stops property callbacks, and clearing the field makes a second
        /// Dispose do nothing. The native instance pointer stays set, so the indexers still reach
        /// native code after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (null != _subscription)
            {
                _subscription.Close();
                _subscription = null;
            }
        }
    }
}
