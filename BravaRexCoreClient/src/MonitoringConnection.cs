namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.ServiceModel;
    using BravaRex.Common;

    /// <summary>
    /// Manages the monitoring pipe connection
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Dispose SCA rule is being ignored")]
    public class MonitoringConnection : IMonitoringConnection
    {
        private XtuMetadata.MonitorMetadataManager monitorMetadata;
        private IXtuMonitoring monitoringConnection;

        private IClientLibrary clientLibrary;
        private ChannelFactory<IXtuMonitoring> monitoringChannelFactory;

        private bool directConnection;

        /// <summary>
        /// Initializes a new instance of the MonitoringConnection class.
        /// </summary>
        /// <remarks>The constructor should be called only by the Core.Client factory</remarks>
        public MonitoringConnection()
            : this(IoC.Resolve<IClientLibrary>())
        {
        }

        /// <summary>
        /// Filled only during Initialize; calling Initialize twice appends a duplicate set of
        /// monitors.
        /// </summary>
        private List<ClientMonitor> availableMonitors = new List<ClientMonitor>();
        private object synchObject = new object();

        /// <summary>
        /// Initializes a new instance of the MonitoringConnection class.
        /// </summary>
        /// <param name="lib">Client library interface</param>
        public MonitoringConnection(IClientLibrary lib)
        {
            this.clientLibrary = lib;
        }

        /// <summary>
        /// Closes the monitoring pipe connection
        /// </summary>
        public void Close()
        {
            // Only the in-process server is stopped; the pipe channel is left open.
            if (this.directConnection)
            {
                IoC.Resolve<IDirectServerConnection>().Stop();
            }
        }

        /// <summary>
        /// Gets the available monitor items from the monitor connection
        /// </summary>
        /// <returns>A generic list of client monitor items</returns>
        public List<ClientMonitor> GetAvailableMonitors()
        {
            return this.availableMonitors;
        }

        /// <summary>
        /// Ping method to test responsiveness of eks client
        /// </summary>
        public void Ping()
        {
            // Throws if Initialize failed to connect and left the connection null.
            this.monitoringConnection.Ping();
        }

        /// <summary>
        /// Initializes the monitoring connection
        /// </summary>
        /// <param name="directConnect">Defines whether to access core server directly</param>
        public void Initialize(bool directConnect)
        {
            this.directConnection = directConnect;

            this.monitorMetadata = new XtuMetadata.MonitorMetadataManager();
            // Metadata must be loaded before the monitors are built, because CreateClientMonitor
            // looks up names in it.
            this.monitorMetadata.Initialize();

            if (directConnect)
            {
                this.monitoringConnection = DirectConnect();
            }
            else
            {
                this.monitoringConnection = this.Connect();
            }

            // A failed pipe connection leaves the list empty rather than throwing.
            if (this.monitoringConnection != null)
            {
                foreach (XtuMonitorData monitorData in this.monitoringConnection.GetMonitorIds())
                {
                    this.availableMonitors.Add(this.CreateClientMonitor(monitorData.Id));
                }
            }
        }

        /// <summary>
        /// Gets the value of a supported monitor
        /// </summary>
        /// <param name="id">The monitor ID to retrieve</param>
        /// <returns>A value</returns>
        public decimal GetValue(uint id)
        {
            return this.monitoringConnection.GetValue(id);
        }

        /// <summary>
        /// Checks if the monitor is done gathering data
        /// </summary>
        /// <param name="id">Monitor ID to check</param>
        /// <returns>True if the monitor is done gathering data</returns>
        public bool MonitorIsReady(uint id)
        {
            return this.monitoringConnection.MonitorIsReady(id);
        }

        /// <summary>
        /// The server's monitoring endpoint this connection chose, pipe or in-process; null until
        /// Initialize has connected.
        /// </summary>
        internal IXtuMonitoring Server
        {
            get { return this.monitoringConnection; }
        }

        private static IXtuMonitoring DirectConnect()
        {
            IXtuMonitoring monitoring = IoC.Resolve<IDirectServerConnection>().Monitoring;
            // The result of Connect is ignored here, unlike the pipe path, which treats false as a
            // failure.
            monitoring.Connect(Process.GetCurrentProcess().Id);
            return monitoring;
        }

        private IXtuMonitoring Connect()
        {
            IXtuMonitoring monitoring = null;

            lock (this.synchObject)
            {
                if (this.monitoringChannelFactory == null)
                {
                    // Create a pipe to the configuration service
                    NetNamedPipeBinding monitoringBinding = new NetNamedPipeBinding();
                    monitoringBinding.TransferMode = TransferMode.Streamed;
                    // The factory is built once and reused; each Connect call opens a new channel
                    // from it.
                    this.monitoringChannelFactory = new ChannelFactory<IXtuMonitoring>(monitoringBinding, "net.pipe://localhost/ExtremeTuningUtility/Monitoring");
                }

                monitoring = this.monitoringChannelFactory.CreateChannel();
            }

            try
            {
                // The process id is sent so the service can identify this client.
                if (monitoring.Connect(Process.GetCurrentProcess().Id))
                {
                    Log.LogInformation("Connection established to server");
                    return monitoring;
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

        private ClientMonitor CreateClientMonitor(uint monitorId)
        {
            ClientMonitor newMonitor = new ClientMonitor();
            newMonitor.Id = monitorId;

            // The full monitor list is fetched again for every monitor, so building n monitors
            // makes n + 1 calls.
            XtuMonitorData monitorData = this.monitoringConnection.GetMonitorIds().Find(m => m.Id == monitorId);
            newMonitor.Minimum = monitorData.Minimum;
            newMonitor.Maximum = monitorData.Maximum;

            // If it's a drive monitor, get the friendly name
            XtuMetadata.MonitorMetadata data;
            // Bits 0xF00000 mark a per-drive monitor; metadata is looked up by that type field
            // alone, so every drive shares one name and unit entry.
            if ((monitorId & 0xF00000) != 0 && this.monitorMetadata.TryGetMonitor(monitorId & 0xF00000, out data))
            {
                // Get drive name
                List<CoreDrive> drives = this.clientLibrary.Tuning.GetDrives();
                // Clearing those bits gives the drive's control code; for example 0x00100005 masks
                // to 0x00000005. FirstOrDefault returns null if no drive matches, and the next
                // line would then throw.
                CoreDrive drive = drives.FirstOrDefault(d => d.ControlCode == (monitorId & 0xFF0FFFFF));

                newMonitor.Name = drive.SerialNum + " : " + data.Name;
                newMonitor.Units = data.Units;
                if (!string.IsNullOrEmpty(data.FormatString))
                {
                    newMonitor.FormatString = data.FormatString;
                }
            }
            else if (this.monitorMetadata.TryGetMonitor(monitorId, out data))
            {
                newMonitor.Name = data.Name;
                newMonitor.Units = data.Units;
                if (!string.IsNullOrEmpty(data.FormatString))
                {
                    newMonitor.FormatString = data.FormatString;
                }
            }
            else
            {
                // Failed to get friendly name
                newMonitor.Name = newMonitor.Id.ToString();
            }

            return newMonitor;
        }
    }
}
