namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Diagnostics.CodeAnalysis;
    using BravaRex.Common;

    /// <summary>
    /// A structure to manage the server shell
    /// </summary>
    /// <remarks>The server shell maintains object tracking structures.  It is necessary to maintain one structure each for monitoring, tuning, and management.</remarks>
    public class DirectServerConnection : IDirectServerConnection
    {
        /// <summary>
        /// Created once by Initialize under serverLock; it stays null if the engine assembly cannot
        /// produce an instance.
        /// </summary>
        private ICoreServer server;

        /// <summary>
        /// Gets the service information for direct-connect service clients
        /// </summary>
        public IXtuServiceInfo ServiceInfo
        {
            get
            {
                // Every accessor calls Initialize first, so the first property read loads the
                // engine assembly and may throw on a load failure.
                this.Initialize();
                if (this.server == null)
                {
                    return null;
                }

                return this.server.ServiceInformation;
            }
        }

        /// <summary>
        /// Gets a list of available monitoring items for direct-connect monitoring clients
        /// </summary>
        public IXtuMonitoring Monitoring
        {
            get
            {
                this.Initialize();
                if (this.server == null)
                {
                    return null;
                }

                return this.server.Monitoring;
            }
        }

        /// <summary>
        /// Gets the tuning information for direct-connect tuning clients
        /// </summary>
        public IXtuTuning Tuning
        {
            get
            {
                this.Initialize();
                if (this.server == null)
                {
                    return null;
                }

                return this.server.Tuning;
            }
        }

        /// <summary>
        /// Request that the server shell load a different simulator file for simulation.
        /// </summary>
        /// <param name="path">Simulator file path</param>
        public void UpdateSimulationFile(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // Only takes effect before the first Initialize, because the path is passed to the
                // server only when it is created.
                this.simulationFile = path;
            }
        }

        /// <summary>
        /// Request that the server shell be closed
        /// </summary>
        public void Stop()
        {
            // Throws if Initialize never created the server.
            this.server.Stop();
        }

        /// <summary>
        /// Create the server shell object
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile", Justification = "Debug API")]
        public void Initialize()
        {
            // This is locked because multiple clients might try to create the engines at the same time
            lock (this.serverLock)
            {
                // Repeated calls return at once, so the engine is created and initialized only
                // once per instance.
                if (this.server != null)
                {
                    return;
                }

                // Load the engine assembly
                string finalAssemblyPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "XtuCoreServer.dll");
                // LoadFile takes an absolute path next to this library's own location, not the
                // working directory.
                Assembly enginesAssembly = Assembly.LoadFile(finalAssemblyPath);

                if (enginesAssembly != null)
                {
                    // Find engines class
                    var serverType = (from type in enginesAssembly.GetTypes()
                                      where type.GetInterfaces().Contains(typeof(ICoreServer))
                                      select type).Single();

                    // Single() requires exactly one type in the assembly implementing ICoreServer;
                    // zero or several throw.
                    this.server = Activator.CreateInstance(serverType) as ICoreServer;

                    // Invoke the initialize method with parameters to use the simulator file
                    List<ConfigurationParameter> parameterList = new List<ConfigurationParameter>
                                {
                                   new ConfigurationParameter
                                       {
                                           // The simulator path is passed as a named parameter for
                                           // the HardwareServices library inside the server.
                                           LibraryName = "HardwareServices",
                                           ParameterName = "simulatorFile",
                                           ParameterValue = this.simulationFile,
                                       }
                                };

                    // Initialization runs inside the lock, so a concurrent caller waits until the
                    // server is fully initialized before using it.
                    this.server.Initialize(parameterList);
                }
            }
        }

        private object serverLock = new object();

        /// <summary>
        /// By default the simulator file is system.txt in the application data directory.
        /// </summary>
        private string simulationFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt");
    }
}
