/*
 * Gives clients one shared entry point to the overclocking SDK's libraries. Each library is
 * created on first access under the instance lock and cached for later reads. Tuning is the only
 * accessor that checks its Initialize result; the others cache whatever their Initialize leaves.
 * Stress testing is built either as the real tester or, when stress.txt holds exactly one
 * simulation row, as a simulator, and it takes the tuning connection as cached at that moment.
 * Auto-tuning wires tuning, stress testing and profiles together, reading Tuning first. Initialize
 * records direct-connect mode only once, and Close cancels a stress test if one was created.
 */
namespace BravaRex.Core.Client
{
	using Common;
	using Common.Interfaces;
	using Intel.Overclocking.SDK;
	using Intel.Overclocking.SDK.Event;
	using Intel.Overclocking.SDK.Monitoring;
	using Intel.Overclocking.SDK.Profile;
	using Intel.Overclocking.SDK.ServiceInfo;
	using Intel.Overclocking.SDK.StressTesting;
	using Intel.Overclocking.SDK.Tuning;
	using BravaRex.Core.Client.Simulation;
	using BravaRex.Core.Client.AutoTuning;
	using BravaRex.Core.Client.Tuning.Profiles;
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.ServiceModel;

	/// <summary>
	/// Every lazy accessor locks on the instance. Because C# locks are re-entrant, accessors such
	/// as AutoTuning and StressTesting can read other accessors while already holding the lock,
	/// without deadlocking.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Cutting dispose chain")]
    public class ClientLibrary : IClientLibrary
    {
        /// <summary>
        /// Set by the first Initialize call, so later calls change nothing, whatever their
        /// arguments.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Cached library handles, each null until its accessor first runs; only the accessors
        /// assign them.
        /// </summary>
        private IServiceInfoLibrary serviceInfo;
        private IMonitoringLibrary monitoringConnection;
        private IClientStressTesting stressTesting;
        private ITuningLibrary tuningConnection;
        private IProfileLibrary profileLibrary;
        private IEventBroadcastLibrary eventBroadcastLibrary;
        private IClientTuningProfiles profiles;
        private IAutoTuning autoTuning;

        /// <summary>
        /// True only after Initialize ran with useDirectConnect; otherwise it stays false for the
        /// object's life.
        /// </summary>
        public bool DirectConnect { get; private set; }

        /// <summary>
        /// Returns null when TuningLibrary initialization fails; nothing is cached then, so later
        /// calls retry Initialize.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is a dumb warning")]
        public ITuningLibrary Tuning
        {
            get
            {
                lock(this)
                {
                    if(tuningConnection == null)
                    {
                        tuningConnection = TuningLibrary.Instance;
                        if(!tuningConnection.Initialize())
                        {
                            Log.LogError("Failed to initialize TuningLibrary");
                            // Clearing the field before returning keeps the failed instance out of
                            // the cache, so the next Tuning read retries and StressTesting sees
                            // null rather than an uninitialized connection.
                            tuningConnection = null;
                            return null;
                        }
                    }

                    return tuningConnection;
                }
            }
        }

        public IMonitoringLibrary Monitoring
        {
            get
            {
                lock(this)
                {
                    if(monitoringConnection == null)
                    {
                        monitoringConnection = MonitoringLibrary.Instance;
                        // The Initialize result is not checked here, so the instance is cached
                        // whether or not it succeeded; ServiceInfo, EventBroadcastLibrary and
                        // ProfileLibrary behave the same way.
                        monitoringConnection.Initialize();
                    }

                    return monitoringConnection;
                }
            }
        }

        public IServiceInfoLibrary ServiceInfo
        {
            get
            {
                lock(this)
                {
                    if(serviceInfo == null)
                    {
                        serviceInfo = ServiceInfoLibrary.Instance;
                        serviceInfo.Initialize();
                    }

                    return serviceInfo;
                }
            }
        }

        public IEventBroadcastLibrary EventBroadcastLibrary
        {
            get
            {
                lock (this)
                {
                    if (eventBroadcastLibrary == null)
                    {
                        eventBroadcastLibrary = Intel.Overclocking.SDK.Event.EventBroadcastLibrary.Instance;
                        eventBroadcastLibrary.Initialize();
                    }

                    return eventBroadcastLibrary;
                }
            }
        }

        public IClientStressTesting StressTesting
        {
            get
            {
                lock(this)
                {
                    if(stressTesting == null)
                    {
                        // Both dependencies are gathered before the implementation is chosen,
                        // though the simulator branch uses only serviceInfo.
                        IProcessLaunchLibrary processLauncher = IoC.Resolve<IProcessLaunchLibrary>();
                        IServiceInfoLibrary serviceInfo = ServiceInfo;

                        // A null simulation means stress.txt is missing or unusable, so the real
                        // tester is created.
                        StressSimulation simulation = LoadStressSimulation();
                        if(simulation == null)
                        {
                            // tuningConnection is passed as the field holds it now: null unless
                            // Tuning was already read successfully.
                            stressTesting = new ClientStressTesting(
                                this,
                                processLauncher, 
                                tuningConnection,
                                serviceInfo);
                        }
                        else
                        {
                            // The simulator is handed the parsed file values and no process
                            // launcher.
                            stressTesting = new StressTestSimulator(
                                              simulation, 
                                              serviceInfo,
                                              tuningConnection);
                        }
                    }

                    return stressTesting;
                }                
            }
        }

        public IProfileLibrary ProfileLibrary
        {
            get
            {
                lock (this)
                {
                    if(profileLibrary == null)
                    {
                        profileLibrary = Intel.Overclocking.SDK.Profile.ProfileLibrary.Instance;
                        profileLibrary.Initialize();
                    }

                    return profileLibrary;
                }
            }
        }

        public IClientTuningProfiles Profiles
        {
            get
            {
                lock (this)
                {
                    if (profiles == null)
                    {
                        profiles = new ClientTuningProfiles();
                        profiles.Initialize(string.Empty);
                    }

                    return profiles;
                }
            }
        }

        /// <summary>
        /// Works on the tuning library's own connection, with this library's stress tester and
        /// profiles, and keeps its sessions in the profile database.
        /// </summary>
        public IAutoTuning AutoTuning
        {
            get
            {
                lock (this)
                {
                    if (autoTuning == null)
                    {
                        // Tuning is read first, so the stress tester is given the connected library.
                        ITuningLibrary tuning = Tuning;
                        // The connection is taken straight from the TuningLibrary singleton, the
                        // same instance Tuning caches. Sessions are kept in Profiles2.sdf in the
                        // XTU data directory.
                        autoTuning = new AutoTuning.AutoTuning(
                            TuningLibrary.Instance.Connection,
                            StressTesting,
                            Profiles,
                            new AutoTuneDb(Path.Combine(FileSystemCommon.XtuDataDirectory, "Profiles2.sdf")));
                        autoTuning.Initialize();
                    }

                    return autoTuning;
                }
            }
        }

        public List<ClientSystemInfoItem> GetAvailableSystemInfo()
        {
            // Each call goes to the service and nothing is cached; the ServiceInfo read may first
            // create and initialize that library.
            return ServiceInfo.ServiceInfo.GetAvailableSystemInfo();
        }

        public List<SystemHardwareItem> GetHardware()
        {
            List<SystemHardwareItem> hardwareItem = new List<SystemHardwareItem>();
            List<ClientSystemInfoItem> cpuInfo = GetAvailableSystemInfo();
            foreach (var item in cpuInfo)
            {
                // Every item except the one named exactly "XTU Session Id" is copied field by
                // field into a new list. For example, three items, one of them the session id,
                // give a list of two.
                if (item.Name != "XTU Session Id")
                {
                    SystemHardwareItem clientItem = new SystemHardwareItem();
                    clientItem.Name = item.Name;
                    clientItem.Value = item.Value;
                    clientItem.Category = item.Category;
                    clientItem.Id = item.Id;
                    hardwareItem.Add(clientItem);
                }
            }
            return hardwareItem;
        }

        public void Initialize(bool useDirectConnect, string simulationFile)
        {
            if(!initialized)
            {
                initialized = true;

                // Direct mode stores the simulation file path on a new DirectServerConnection and
                // registers that instance in the IoC container under IDirectServerConnection.
                if (useDirectConnect)
                {
                    DirectConnect = true;
                    
                    var dsc = new DirectServerConnection();
                    dsc.UpdateSimulationFile(simulationFile);
                    IoC.RegisterInstance<IDirectServerConnection>(dsc);
                }
            }
        }

        public void Close()
        {
            // Only a tester created by an earlier StressTesting read is cancelled. Close does not
            // create one and leaves the other libraries as they are.
            if(stressTesting != null)
            {
                stressTesting.CancelTest();
            }
        }

        /// <summary>
        /// Returns the single StressSimulation row parsed from stress.txt in the Intel app-data
        /// directory. It returns null when the file is missing, when reading or parsing throws,
        /// when the parser returns null, or when it yields any count other than one; for example,
        /// two rows give null and so the real tester.
        /// </summary>
        private static StressSimulation LoadStressSimulation()
        {
            // Read simulation data
            var intelAppDataPath = FileSystemCommon.IntelAppDataDirectory;
            var stressTextFile = Path.Combine(intelAppDataPath, "stress.txt");
            if (!File.Exists(stressTextFile))
            {
                Log.LogInformation("No System text simulation file located");
                return null;
            }

            try
            {
                using (StreamReader sr = File.OpenText(stressTextFile))
                {
                    string s = sr.ReadToEnd();

                    var items = TableReader<StressSimulation>.ReadItems(s);
                    if (items != null && items.Count == 1)
                    {
                        return items[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a bad file falls back to the real
                // tester instead of failing the StressTesting read.
                Log.LogError($"{ex}Exception loading stress simulation");
            }

            return null;
        }
    }
}
