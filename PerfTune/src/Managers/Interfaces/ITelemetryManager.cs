/*
 * The telemetry lifecycle: Initialize returns success, and DeInitialize closes it down.
 * RecordEvent overloads add a count, segment pairs and a sum, and GetTemperatureRange maps a
 * decimal temperature to a string.
 */
using System.Collections.Generic;

namespace PerfTune.Managers
{
    public interface ITelemetryManager
    {
        void DeInitialize();
        string GetTemperatureRange(decimal temp);
        bool Initialize();
        void RecordEvent(string dataName, uint dataCount = 1);
        void RecordEvent(string eventName, uint dataCount, IEnumerable<KeyValuePair<string, string>> segment);
        void RecordEvent(string eventName, uint dataCount, double sum, IEnumerable<KeyValuePair<string, string>> segment);
    }
}
