/*
 * Carries the status of a listener start or stop to event handlers; only assembly code can create
 * it, and the status is fixed after construction.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Permissions;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    public class ListenerStartStopEventArgs : EventArgs
    {
        #region constructor

        internal ListenerStartStopEventArgs(IapStatus status)
        {
            Status = status;
        }

        #endregion constructor

        #region public_parameters

        public IapStatus Status { get; private set; }
        #endregion public_parameters

        #region public_methods
        /// <summary>
        /// Produces the type name and status followed by a trailing colon and space, since nothing
        /// is appended after them.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(GetType().ToString());
            builder.Append(": ");
            builder.Append(Status);
            builder.Append(": ");

            return builder.ToString();
        }
        #endregion public_methods
    }
}
