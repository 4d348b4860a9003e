/*
 * Carries a listener error's status and numeric error code to event handlers.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Text;

    public class ListenerErrorEventArgs : EventArgs
    {
        internal ListenerErrorEventArgs(IapStatus status, Int32 error)
        {
            this.Status = status;
            this.Error = error;
        }

        public Int32 Error { get; private set; }
        public IapStatus Status { get; private set; }

        /// <summary>
        /// Produces the type name, the status and then the error code, such as
        /// "Intel.ApplicationPairing.ListenerErrorEventArgs: Internal: 5".
        /// </summary>
        public string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append(this.GetType().ToString());
            result.Append(": ");
            result.Append(this.Status);
            result.Append(": ");
            result.Append(this.Error);

            return result.ToString();
        }
    }
}
