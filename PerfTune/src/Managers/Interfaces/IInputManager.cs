/*
 * Wraps user prompts: OK message boxes, an OK box with a help topic, a yes/no box, the telemetry
 * box and the profile name prompts.
 */
namespace PerfTune.Managers
{
    public interface IInputManager
    {
        void MessageBoxOk(IMessageBox msg, string caption, string message, string okayCaption, string automationId);
        void MessageBoxOk(IMessageBox msg, string caption, string message, string okayCaption);
        void MessageBoxOkWithHelp(IMessageBox msg, string caption, string message, string okayCaption, string helpTopic);
        /// <summary>
        /// Returns bool?, which leaves room for a third result when showCancel, false by default,
        /// adds a cancel choice.
        /// </summary>
        bool? MessageBoxYesNo(IMessageBox msg, string caption, string message, string yesCaption, string noCaption, bool showCancel = false);
        void MessagePromptTelemetryMessageBox(ITelemetryMessageBox tmsg);
        bool PromptRenameProfile(string profileId);
        bool PromptSaveProfile(string defaultValue, out string returnValue);
    }
}
