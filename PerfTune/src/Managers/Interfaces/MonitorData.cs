/*
 * Holds one monitored value along with the id of its monitor.
 */
namespace PerfTune.Managers.Interfaces
{
    public class MonitorData
    {
        public string MonitorId { get; set; }
        public decimal Value { get; set; }
    }
}
