/*
 * Reports a browser UI outcome as a status together with the service instance it concerns, if any.
 * The parameterless constructor means NoError with no instance. The status cannot change after
 * construction, but ServiceInstance has a public setter and can be replaced by any code that holds
 * the object.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Permissions;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    public class BrowserUIEventArgs : EventArgs
    {
        #region constructor

        public BrowserUIEventArgs(IapStatus status)
        {
            Status = status;
            ServiceInstance = null;
        }

        public BrowserUIEventArgs()
        {
            Status = IapStatus.NoError;
            ServiceInstance = null;
        }

        public BrowserUIEventArgs( IapStatus status, ServiceInstance serviceInstance )
        {
            Status = status;
            ServiceInstance = serviceInstance;
        }

        #endregion constructor

        #region public_parameters

        public IapStatus Status { get; private set; }

        public ServiceInstance ServiceInstance { get; set; }
        #endregion public_parameters

        #region public_methods
        /// <summary>
        /// Joins type name, status and service instance with colons; with no instance the text ends
        /// in a trailing colon and space.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(GetType().ToString());
            builder.Append(": ");
            builder.Append(Status);
            builder.Append(": ");
            builder.Append(ServiceInstance);

            return builder.ToString();
        }
        #endregion public_methods
    }
}
