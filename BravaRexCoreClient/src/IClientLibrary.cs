using System.Collections.Generic;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using Intel.Overclocking.SDK.Monitoring;
using Intel.Overclocking.SDK.StressTesting;
using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Core.Client.AutoTuning;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Typical Overclocking SDK client constructs divided up into a reusable parent object.
    /// Only difference between these implementation is the endpoint in which the client library
    /// connects to on construction. I expect future releases may support different implementations of 
    /// the client library (ala VSP, LocalClient, web based, etc.) which are, in effect, how those configurations
    /// are handled.
    /// </summary>
    public interface IClientLibrary
    {
        // connection modes supported
        bool DirectConnect { get; }

        // SDK objects
        IServiceInfoLibrary ServiceInfo { get; }
        ITuningLibrary Tuning { get; }
        IMonitoringLibrary Monitoring { get; }
        IEventBroadcastLibrary EventBroadcastLibrary { get; }

        // profile library
        IProfileLibrary ProfileLibrary { get; }

        // the profile database as stored
        IClientTuningProfiles Profiles { get; }

        // stress testing
        IClientStressTesting StressTesting { get; }

        // auto-tuning, initialized: a session left in the database is resumed
        IAutoTuning AutoTuning { get; }

        // methods
        void Initialize(bool useDirectConnect, string simulationFile);
        /// <summary>
        /// Together with GetHardware, these methods return descriptive system and hardware items
        /// gathered through the connected library.
        /// </summary>
        List<ClientSystemInfoItem> GetAvailableSystemInfo();
        List<SystemHardwareItem> GetHardware();
        void Close();
    }
}
