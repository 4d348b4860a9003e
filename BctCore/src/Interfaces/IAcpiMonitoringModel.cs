/*
 * Contract for a model that exposes monitor items, how often to sample them, and a method that
 * performs a read.
 */
using System;
using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    using System;
    using System.Collections.Generic;

    using BctCore.DataStructures;

    public interface IAcpiMonitoringModel
    {
        IEnumerable<MonitorItem> Monitors { get; }

        TimeSpan SamplingPeriod { get; }

        void PerformMonitorRead();
    }
}
