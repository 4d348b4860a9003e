/*
 * Holds a tuning control's id, display name and value, each as a string.
 */
namespace PerfTune.Managers.Interfaces
{
    public class PocketTuningControl
    {
        public string ControlId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
