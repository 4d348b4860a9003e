/*
 * A single method that prompts the telemetry message box; it takes no arguments.
 */
namespace PerfTune
{
    public interface ITelemetryMessageBox
    {
        void PromptTelemetryMessageBox();
    }
}
