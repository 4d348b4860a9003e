/*
 * Implements IInputManager with no fields, so calls share no state and need no order. The profile
 * prompts depend on an ISaveInput being registered in IoC when they run, while the message-box
 * prompts use only the IMessageBox or ITelemetryMessageBox argument.
 */
using PerfTune.Managers;

namespace PerfTune
{
    using BravaRex.Common;
    using PerfTune.Managers;

    /// <summary>
    /// Forwards each prompt unchanged, either to ISaveInput, resolved on every call, or to the
    /// message box passed in. It adds no logic of its own.
    /// </summary>
    public class InputManager : IInputManager
    {
        /// <summary>
        /// returnValue is set by ISaveInput's own out parameter, and its bool result is returned as
        /// it comes.
        /// </summary>
        public bool PromptSaveProfile(string defaultValue, out string returnValue)
        {
            ISaveInput saveinput = IoC.Resolve<ISaveInput>();

            return saveinput.PromptSaveProfile(defaultValue, out returnValue);
        }

        public bool PromptRenameProfile(string profileId)
        {
            ISaveInput saveinput = IoC.Resolve<ISaveInput>();
            return saveinput.PromptRenameProfile(profileId);
        }

        /// <summary>
        /// The nullable result comes straight from PromptYesNo; callers that omit showCancel pass
        /// false.
        /// </summary>
        public bool? MessageBoxYesNo(IMessageBox msg, string caption, string message, string yesCaption, string noCaption, bool showCancel = false)
        {
            return msg.PromptYesNo(caption, message, yesCaption, noCaption, showCancel);
        }

        /// <summary>
        /// This overload passes automationId through; the one below calls PromptOk without it.
        /// </summary>
        public void MessageBoxOk(IMessageBox msg, string caption, string message, string okayCaption, string automationId)
        {
            msg.PromptOk(caption, message, okayCaption, automationId);
        }

        public void MessageBoxOk(IMessageBox msg, string caption, string message, string okayCaption)
        {
            msg.PromptOk(caption, message, okayCaption);
        }

        public void MessageBoxOkWithHelp(IMessageBox msg, string caption, string message, string okayCaption, string helpTopic)
        {
            msg.PromptOkWithHelp(caption, message, okayCaption, helpTopic);
        }

        public bool? MessageCheckbox(IMessageBox msg, string caption, string message, string checkboxMessage, string okayCaption)
        {
            return msg.PromptCheckbox(caption, message, checkboxMessage, okayCaption);
        }

        /// <summary>
        /// Differs from the overload above only by passing automationId to PromptCheckbox.
        /// </summary>
        public bool? MessageCheckbox(IMessageBox msg, string caption, string message, string checkboxMessage, string okayCaption, string automationId)
        {
            return msg.PromptCheckbox(caption, message, checkboxMessage, okayCaption, automationId);
        }

        public void MessagePromptTelemetryMessageBox(ITelemetryMessageBox tmsg)
        {
            tmsg.PromptTelemetryMessageBox();
        }
    }
}
