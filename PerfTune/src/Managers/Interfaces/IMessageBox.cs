namespace PerfTune.Managers
{
    public interface IMessageBox
    {
        /// <summary>
        /// True for yes, false for no, null when the prompt was cancelled or closed.
        /// </summary>
        bool? PromptYesNo(string caption, string message, string yesCaption, string noCaption, bool showCancel = false);

        void PromptOk(string caption, string message, string okayCaption, string automationId = null);

        void PromptOkWithHelp(string caption, string message, string okayCaption, string helpTopic);

        /// <summary>
        /// Returns whether the check box was checked when the prompt closed.
        /// </summary>
        bool? PromptCheckbox(string caption, string message, string checkboxMessage, string okayCaption, string automationId = null);
    }
}
