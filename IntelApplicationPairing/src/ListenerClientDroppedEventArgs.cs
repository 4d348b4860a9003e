/*
 * Tells event handlers which connection handle was dropped and with what status. Connection
 * carries code-contract conditions: its setter requires a non-null value and its getter promises a
 * non-null result.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Permissions;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    public class ListenerClientDroppedEventArgs : EventArgs
    {
        #region public_parameters
        public ConnectionHandle Connection
        {
            get 
            {
                Contract.Ensures(null != Contract.Result<ConnectionHandle>());
                ConnectionHandle connection = _connection;
                return connection;
            }
            private set 
            {
                Contract.Requires(null!=value);
                _connection = value;
            }
        }
        private ConnectionHandle _connection;

        public IapStatus Status 
        { 
            get 
            {
                IapStatus stat = _status;
                return stat;
            } 
            private set 
            {
                _status = value;
            }
        }
        private IapStatus _status;
        #endregion public_parameters

        #region public_methods
        /// <summary>
        /// Joins type name, status and the connection's text with colons; Connection.ToString is
        /// called directly, so a null connection throws NullReferenceException here.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(GetType().ToString());
            builder.Append(": ");
            builder.Append(Status);
            builder.Append(": ");
            builder.Append(Connection.ToString());
            return builder.ToString();
        }
        #endregion public_methods
    }
}
