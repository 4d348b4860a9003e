/*
 * Holds the state a message box view binds to. Each Prompt method fills the caption, the message,
 * the button captions and the visibility flags for one kind of dialog. Ok-style prompts hide the
 * No button, which makes IsOkVisible true; PromptYesNo shows No and so hides Ok. Help shows only
 * when a prompt enables it and HelpLinkVisibilityResource is also true. The automationId overloads
 * prefix the automation ids, and RestoreXtuMessageBoxAutomationId resets them. Each prompt assigns
 * only the members it names, so all other values carry over from earlier calls.
 */
namespace PerfTune.ViewModels
{
    /// <summary>
    /// ViewModel for XTU Message Box.
    /// </summary>
    public class XtuMessageBoxViewModel : ViewModelBase<XtuMessageBoxViewModel>
    {
        /// <summary>
        /// The backing flag for IsHelpVisible. Only PromptOkWithHelp sets it true.
        /// </summary>
        private bool isHelpVisible;

        #region Constants
            /// <summary>
            /// Used by RestoreXtuMessageBoxAutomationId. These are the same strings as the initial
            /// values of the automation id properties below.
            /// </summary>
            private const string baseXtuMessageBoxAutomationId = "XtuMessageBox";
            private const string baseOkayButtonAutomationId = "OkayButton";
            private const string baseCheckBoxAutomationId = "CheckBox";
        #endregion          

        #region Automation Properties
        /// <summary>
        /// Overwritten by the automationId overloads of PromptOk and PromptCheckBox, and kept until
        /// they are restored or overwritten again.
        /// </summary>
        public string OkayButtonAutomationId { get; set; } = "OkayButton";
        public string CheckBoxAutomationId { get; set; } = "CheckBox";
        public string XtuMessageBoxAutomationId { get; set; } = "XtuMessageBox";
        #endregion

        #region Initialization
        /// <summary>
        /// Default constructor that initializes defaults.
        /// </summary>
        public XtuMessageBoxViewModel()
        {
            isHelpVisible = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Derived with no setter, so Ok and No are never both visible.
        /// </summary>
        public bool IsOkVisible
        {
            get
            {
                return !IsNoVisible;
            }
        }

        public bool IsNoVisible { get; private set; }

        public bool IsHelpVisible
        {
            get
            {
                // Both flags must be true. For example, after PromptOkWithHelp with
                // HelpLinkVisibilityResource still false, this returns false.
                return this.isHelpVisible && this.HelpLinkVisibilityResource;
            }
            private set
            {
                this.isHelpVisible = value;
            }
        }

        /// <summary>
        /// The only help gate that the prompts don't set. It defaults to false, so help stays
        /// hidden until a caller sets it true.
        /// </summary>
        public bool HelpLinkVisibilityResource { get; set; }

        public string HelpTopic { get; private set; }

        public DialogType MessageType { get; private set; }

        public string Caption { get; private set; }

        public string Message { get; private set; }

        public string YesCaption { get; private set; }

        public string NoCaption { get; private set; }

        public string OkCaption { get; private set; }

        public bool ShowCancel { get; private set; }

        public bool ShowCheckBox { get; private set; }
        public string CheckBoxMessage { get; private set; }
        #endregion
       
        /// <summary>
        /// Leaves the automation ids, HelpTopic, YesCaption, NoCaption, ShowCancel and ShowCheckBox
        /// as they were.
        /// </summary>
        public void PromptOk(string caption, string message, string okayCaption)
        {
            this.Caption = caption;
            this.Message = message;
            this.OkCaption = okayCaption;
                
            this.IsNoVisible = false;
            this.MessageType = DialogType.Ok;
            this.IsHelpVisible = false;
        }

        /// <summary>
        /// Call this after an automationId overload to undo its prefixed ids before a prompt that
        /// takes no id.
        /// </summary>
        public void RestoreXtuMessageBoxAutomationId()
        {
            this.XtuMessageBoxAutomationId = baseXtuMessageBoxAutomationId;
            this.OkayButtonAutomationId = baseOkayButtonAutomationId;
            this.CheckBoxAutomationId = baseCheckBoxAutomationId;
        }

        public void PromptOk(string caption, string message, string okayCaption, string automationId)
        {
            this.Caption = caption;
            this.Message = message;
            // With automationId "Save", this gives "SaveBox" and "SaveOkButton".
            // CheckBoxAutomationId is not touched here.
            this.XtuMessageBoxAutomationId = automationId + "Box";
            this.OkayButtonAutomationId = automationId + "OkButton";
            this.OkCaption = okayCaption;

            this.IsNoVisible = false;
            this.MessageType = DialogType.Ok;
            this.IsHelpVisible = false;
        }

        public void PromptOkWithHelp(string caption, string message, string okayCaption, string helpTopic)
        {
            this.Caption = caption;
            this.Message = message;
            this.OkCaption = okayCaption;

            this.IsNoVisible = false;
            this.MessageType = DialogType.Ok;
            this.IsHelpVisible = true;
            // HelpTopic is assigned only here, so other prompts keep the last topic.
            this.HelpTopic = helpTopic;
        }

        /// <summary>
        /// showCancel defaults to false. This is the only method that sets ShowCancel. OkCaption
        /// keeps its earlier value.
        /// </summary>
        public void PromptYesNo(string caption, string message, string yesCaption, string noCaption, bool showCancel = false)
        {
            this.Caption = caption;
            this.Message = message;
            this.YesCaption = yesCaption;
            this.NoCaption = noCaption;
                
            this.MessageType = DialogType.YesNo;
            this.IsNoVisible = true;
            this.IsHelpVisible = false;
            this.ShowCancel = showCancel;
        }

        public void PromptCheckBox(string caption, string message, string checkboxMessage, string okayCaption)
        {
            this.Caption = caption;
            this.Message = message;
            this.CheckBoxMessage = checkboxMessage;
            // Neither PromptCheckBox overload nor any other shown method sets ShowCheckBox back to
            // false.
            this.ShowCheckBox = true;
            this.OkCaption = okayCaption;

            this.IsNoVisible = false;
            this.MessageType = DialogType.Ok;
            this.IsHelpVisible = false;        
        }

        public void PromptCheckBox(string caption, string message, string checkboxMessage, string okayCaption, string automationId)
        {
            this.Caption = caption;
            this.Message = message;
            this.XtuMessageBoxAutomationId = automationId + "Box";
            // With automationId "Save", this gives "SaveBox", "SaveCheckBox" and "SaveOkButton".
            this.CheckBoxAutomationId = automationId + baseCheckBoxAutomationId;
            this.OkayButtonAutomationId = automationId + "OkButton";
            this.CheckBoxMessage = checkboxMessage;
            this.ShowCheckBox = true;
            this.OkCaption = okayCaption;

            this.IsNoVisible = false;
            this.MessageType = DialogType.Ok;
            this.IsHelpVisible = false;
        }

        #region Enumeration
        /// <summary>
        /// Enum representing the DialogType to open in the view.
        /// </summary>
        public enum DialogType
        {
            /// <summary>
            /// The default value of MessageType until a prompt is called.
            /// </summary>
            None,
            Ok,
            YesNo
        }
        #endregion          
    }
}
