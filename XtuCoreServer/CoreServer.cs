using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Xml;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// The tuning server. Initialize starts the engine, after which ServiceInformation, Monitoring
    /// and Tuning answer in-process (direct mode); Start serves them at the named-pipe addresses
    /// of the client library's connections; Stop closes the endpoints and shuts the engine down,
    /// which saves the applied settings.
    /// </summary>
    public class CoreServer : ICoreServer, IDisposable
    {
        private const string PipeAddress = "net.pipe://localhost/ExtremeTuningUtility/";

        private readonly List<ServiceHost> hosts = new List<ServiceHost>();
        private IMonitoring monitoring;

        /// <summary>
        /// Nothing in this engine asks its host to stop, so the event is not raised.
        /// </summary>
        public event Action ServiceStopRequested;

        public IXtuServiceInfo ServiceInformation { get; private set; }

        public IXtuMonitoring Monitoring { get; private set; }

        public IXtuTuning Tuning { get; private set; }

        /// <summary>
        /// Runs the [InitializationMethod] of every [InitializationFixture] in the libraries this
        /// server is built on, in ascending Order, then starts monitoring and restores the
        /// settings saved at the last stop.
        /// </summary>
        public void Initialize(List<ConfigurationParameter> parameters)
        {
            // A library takes its parameters from the container: those with its LibraryName and
            // those with none. No library of this build reads one yet.
            IoC.RegisterInstance(parameters);

            var libraries = new Dictionary<string, Assembly>();
            AddLibraries(typeof(CoreServer).Assembly, libraries);
            var fixtures = libraries.Values
                .SelectMany(a => a.GetTypes())
                .Select(t => new { Type = t, Fixture = t.GetCustomAttribute<InitializationFixtureAttribute>() })
                .Where(f => f.Fixture != null)
                .OrderBy(f => f.Fixture.Order);
            foreach (var fixture in fixtures)
            {
                fixture.Type.GetMethods().Single(m => m.GetCustomAttribute<InitializationMethodAttribute>() != null).Invoke(null, null);
            }

            ITuning tuning = IoC.Resolve<ITuning>();
            monitoring = IoC.Resolve<IMonitoring>();
            monitoring.Start();
            ServiceInformation = new XtuServiceInfoService(IoC.Resolve<IServiceInformation>(), IoC.Resolve<ISPDAccess>());
            // Resolving it re-applies the settings saved when the server last stopped.
            IoC.Resolve<IApplicationPersistence>();
            Monitoring = new XtuMonitoringService(monitoring);
            Tuning = new XtuTuningService(tuning, IoC.Resolve<IXmpDataAccess>());
        }

        public void Start()
        {
            Open(ServiceInformation, typeof(IXtuServiceInfo), "ServiceInfo", new NetNamedPipeBinding { TransferMode = TransferMode.Streamed });
            Open(Monitoring, typeof(IXtuMonitoring), "Monitoring", new NetNamedPipeBinding { TransferMode = TransferMode.Streamed });
            // The limits the client library's tuning connection sets, so that long control lists
            // fit both ways.
            var tuningBinding = new NetNamedPipeBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = 20971520 };
            tuningBinding.ReaderQuotas = new XmlDictionaryReaderQuotas
            {
                MaxArrayLength = 250000,
                MaxBytesPerRead = 4096,
                MaxDepth = 32,
                MaxNameTableCharCount = 16384,
                MaxStringContentLength = 8192
            };
            Open(Tuning, typeof(IXtuTuning), "Tuning", tuningBinding);
        }

        public void Stop()
        {
            CloseEndpoints();
            monitoring.Stop();
            IoC.Resolve<ServiceStateNotification>().NotifyServiceShutDown();
        }

        public void Dispose()
        {
            CloseEndpoints();
        }

        /// <summary>
        /// The assemblies referenced from this one, directly or through others, that use
        /// BravaRex.Common: only they can hold initialization fixtures.
        /// </summary>
        private static void AddLibraries(Assembly assembly, Dictionary<string, Assembly> found)
        {
            foreach (AssemblyName name in assembly.GetReferencedAssemblies().Where(n => !found.ContainsKey(n.Name)))
            {
                Assembly reference = Assembly.Load(name);
                if (reference.GetReferencedAssemblies().Any(n => n.Name == typeof(IoC).Assembly.GetName().Name))
                {
                    found[name.Name] = reference;
                    AddLibraries(reference, found);
                }
            }
        }

        private void Open(object service, Type contract, string name, NetNamedPipeBinding binding)
        {
            var host = new ServiceHost(service);
            host.AddServiceEndpoint(contract, binding, PipeAddress + name);
            host.Open();
            hosts.Add(host);
        }

        private void CloseEndpoints()
        {
            hosts.ForEach(h => h.Close());
            hosts.Clear();
        }
    }
}
