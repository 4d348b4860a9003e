/*
 * Gets and updates MonitorState by monitor id, and offers a parameterless Reload.
 */
using System;
using PerfTune.Managers;

namespace PerfTune
{
    public interface IMonitorSettings
    {
        MonitorState GetMonitorState(String monitorId);
        void Reload();
        void UpdateMonitorState(MonitorState monitor);
    }
}
