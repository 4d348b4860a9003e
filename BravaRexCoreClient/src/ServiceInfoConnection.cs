namespace BravaRex.Core.Client
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using BravaRex.Common;

    /// <summary>
    /// The service connection object
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "No")]
    public class ServiceInfoConnection : IServiceInfoConnection
    {
        private IXtuServiceInfo systemInfoConnection;
        private ChannelFactory<IXtuServiceInfo> systemInfoChannelFactory;

        /// <summary>
        /// Initializes the System Info connection
        /// </summary>
        /// <param name="directConnect">Defines whether to access core server directly</param>
        public void Initialize(bool directConnect)
        {
            if (directConnect)
            {
                this.systemInfoConnection = DirectConnect();
            }
            else
            {
                this.systemInfoConnection = this.Connect();
            }
        }

        /// <summary>
        /// Looks up an item by id
        /// </summary>
        /// <param name="itemId">The item ID</param>
        /// <param name="value">The value in string format</param>
        /// <returns>True if the item was found</returns>
        public bool TryLookupItem(string itemId, out string value)
        {
            // The out value is set to empty first, so it is defined on every failure path.
            value = string.Empty;
            if (this.systemInfoConnection == null)
            {
                Log.LogError("System info connection was null");
                return false;
            }

            value = this.systemInfoConnection.LookupItem(itemId);
            // An empty or null reply is treated as not found, so items with empty values never
            // reach the display.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up an item by id that is known to be an integer
        /// </summary>
        /// <param name="itemId">The item ID</param>
        /// <param name="value">The value in int format</param>
        /// <returns>True if the item was found</returns>
        public bool TryLookupIntItem(string itemId, out int value)
        {
            value = 0;
            if (this.systemInfoConnection == null)
            {
                Log.LogError("System info connection was null");
                return false;
            }

            string valueStr = this.systemInfoConnection.LookupItem(itemId);
            // A null or non-numeric reply returns false with the value left at 0.
            return int.TryParse(valueStr, out value);
        }

        /// <summary>
        /// Check if the watchdog is being managed
        /// </summary>
        /// <returns>True if the watchdog timer process is busy</returns>
        /// <remarks>This is a service thing</remarks>
        public bool IsWatchdogRunning()
        {
            if (this.systemInfoConnection == null)
            {
                // Reports false when there is no connection, which cannot be told apart from a
                // stopped watchdog.
                return false;
            }

            return this.systemInfoConnection.IsWatchdogRunning();
        }

        /// <summary>
        /// The server's service information endpoint this connection chose, pipe or in-process;
        /// null until Initialize has connected.
        /// </summary>
        internal IXtuServiceInfo Server
        {
            get { return this.systemInfoConnection; }
        }

        private static IXtuServiceInfo DirectConnect()
        {
            // This may be null if the in-process server could not be created; lookups then log the
            // null connection and return false.
            return IoC.Resolve<IDirectServerConnection>().ServiceInfo;
        }

        private IXtuServiceInfo Connect()
        {
            IXtuServiceInfo serviceInfo = null;

            lock (this.synchObject)
            {
                if (this.systemInfoChannelFactory == null)
                {
                    // Create a pipe to the configuration service
                    NetNamedPipeBinding systemInfoBinding = new NetNamedPipeBinding();
                    systemInfoBinding.TransferMode = TransferMode.Streamed;
                    this.systemInfoChannelFactory = new ChannelFactory<IXtuServiceInfo>(systemInfoBinding, "net.pipe://localhost/ExtremeTuningUtility/ServiceInfo");
                }

                serviceInfo = this.systemInfoChannelFactory.CreateChannel();
            }

            try
            {
                // Unlike the monitoring pipe, this connect sends no process id.
                if (serviceInfo.Connect())
                {
                    Log.LogInformation("Connection established to server");
                    return serviceInfo;
                }
                else
                {
                    Log.LogError("Connection attempt to XTU server returned false");
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred attempting to connect to XTU server");
            }

            return null;
        }

        private object synchObject = new object();
    }
}
