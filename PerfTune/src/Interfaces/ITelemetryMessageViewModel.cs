/*
 * Telemetry prompt state: read-only key names and message text, settable don't-show and radio
 * button selections, and UpdateState by key.
 */
namespace PerfTune
{
    public interface ITelemetryMessageViewModel
    {
        bool DontShowEnabled { get; set; }
        string PopupEnableKey { get; }
        string RadioButtonSelected { get; set; }
        string TelemetryEnableKey { get; }
        string TelemetryInfoMessage { get; }
        void UpdateState(string keyName, bool value);
    }
}
