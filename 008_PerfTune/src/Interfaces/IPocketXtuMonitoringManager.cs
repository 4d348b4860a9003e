using System;
using System.Collections.Generic;
using PerfTune.Managers.Interfaces;

namespace PerfTune.Interfaces
{
    public interface IPocketXtuMonitoringManager
    {
        event Action<IEnumerable<MonitorData>> MonitorUpdate;
        void StartMonitoring();
        void StopMonitoring();
    }
}
