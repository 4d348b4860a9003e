namespace PerfTune.ViewModels
{
    #region
    using System;
    using System.Globalization;
    using System.Linq.Expressions;

    using BravaRex.Common;
    using PerfTune.Managers;
    #endregion

    /// <summary>
    /// Logic class that exposes UI properties related to the telemetry message 
    /// </summary>
    public class TelemetryMessageViewModal : ViewModelBase<TelemetryMessageViewModal>
    {
        /// <summary>
        /// The state of the checkbox in the popup.
        /// </summary>
        private bool dontShowEnabled;

        /// <summary>   
        /// The key name for telemetry for IsEnabled in the UserState.xml file
        /// </summary>
        public const string TelemetryEnableKey = "TelemetryIsEnabled";

        /// <summary>
        /// The Key name for the UI popup checkbox state in the UserState.xml file
        /// </summary>
        public const string PopupEnableKey = "PopupIsEnabled";

        /// <summary>
        /// The text for the telemetry message.
        /// </summary>
        public const String TelemetryMessage = "The Contoso® Extreme Tuning Utility collects information regarding the use of your system and software to provide" +
                                       " you the best products, services and experiences possible. A unique identifier " +
                                       "is associated with the data collected, however it is not used to identify or contact you. " +
                                       "You can turn off this feature at any time by going to the Advanced tab page on the " +
                                       "Settings dialog.";

        /// <summary>
        /// Message to be send to the user on a telemetry popup
        /// </summary>
        private String message;

        /// <summary>
        /// Instance of the state manager
        /// </summary>
        private IStateManager stateManager;

        /// <summary>
        /// Initializes a new instance of the TelemetryMessageViewModal class
        /// </summary>
        /// <param name="stateMgr"> The StateManager interface for this view model. </param>
        public TelemetryMessageViewModal(IStateManager stateMgr)
        {
            // A null state manager fails here at construction, not later when UpdateState is first
            // called.
            Contract.Assert((stateMgr != null), "stateManager must not be null");

            this.stateManager = stateMgr;
            // The message starts empty; the caller assigns the notice text, for example
            // TelemetryMessage, after construction.
            this.Message = string.Empty;
            // The backing field is set directly, so no change notification is raised before any
            // view is bound.
            this.dontShowEnabled = false;
        }

        /// <summary>
        /// Gets or sets the message for a popup.
        /// </summary>
        public String Message
        {
            get
            {
                return this.message;
            }

            set
            {
                this.message = value;
                // The expression form names the property for the change event, so a rename stays
                // in step with the binding.
                this.NotifyPropertyChanged(p => p.Message);
            }
        }

        /// <summary>
        /// Gets or sets the DontShowEnabled property associated with the checkbox in the popup.
        /// </summary>
        public bool DontShowEnabled 
        {
            get
            {
                return this.dontShowEnabled;
            }
            set
            {
                this.dontShowEnabled = value;
                // Raising the change on every set, even when the value is the same, keeps the
                // checkbox binding in sync with this property.
                this.NotifyPropertyChanged(p => p.DontShowEnabled);
            }
        }

        /// <summary>
        /// Update the UI state with a new value for the given key
        /// </summary>
        /// <param name="keyName">The name of the key to update.</param>
        /// <param name="value">Value to set the key to</param>
        public void UpdateState(string keyName, bool value)
        {
            // Booleans are stored as "True" or "False" with the invariant culture, so the stored
            // text does not depend on the user's locale. Readers of these keys must parse them
            // back the same way.
            this.stateManager.UpdateState(keyName, value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
