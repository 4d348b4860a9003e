/*
 * Declares a monitoring contract with a start/stop lifecycle, an adjustable polling period, the
 * readable controls, and their latest values.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    public interface IMonitoring
    {
        event Action XtuMonitorReset;

        IEnumerable<HardwareMonitorData> AvailableControls { get; }

        /// <summary>
        /// Latest readings, keyed by a numeric control id.
        /// </summary>
        IReadOnlyDictionary<uint, decimal> CurrentValues { get; }

        bool IsRunning { get; }

        void Start();

        void UpdatePollingPeriod(int period);

        int GetPollingPeriod();

        void Stop();
    }
}
