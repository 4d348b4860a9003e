/*
 * Holds one process-wide, settable InteractiveMode flag with no other logic.
 */
namespace PerfTune.Managers
{
    public static class DesignerManager
    {
        public static bool InteractiveMode { get; set; }
    }
}
