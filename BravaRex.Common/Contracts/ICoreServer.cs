using System;
using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// The tuning server: hosts the three endpoints, or serves them in-process to a client that
    /// loads XtuCoreServer.dll.
    /// </summary>
    public interface ICoreServer
    {
        /// <summary>
        /// Raised when the server asks the Windows service that hosts it to stop.
        /// </summary>
        event Action ServiceStopRequested;

        IXtuServiceInfo ServiceInformation { get; }

        IXtuMonitoring Monitoring { get; }

        IXtuTuning Tuning { get; }

        void Initialize(List<ConfigurationParameter> parameters);

        void Start();

        void Stop();
    }
}
