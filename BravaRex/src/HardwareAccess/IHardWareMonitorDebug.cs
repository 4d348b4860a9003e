/*
 * Debug contract exposing monitor details, a sampling period, and a read call that returns
 * details.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IHardwareMonitorDebug
    {
        IEnumerable<HardwareMonitorDetail> MonitorDetails { get; }
        TimeSpan SamplingPeriod { get; }
        IEnumerable<HardwareMonitorDetail> PerformRead();
    }
}
