/*
 * Backs a telemetry consent prompt. It exposes fixed message text and two state key names that the
 * view hands back to UpdateState, which stores a boolean under that key through the state manager
 * given to the constructor.
 */
namespace PerfTune.ViewModels
{
    using System.Globalization;
    using PerfTune.Managers;
    using PerfTune.ViewModelHelpers;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;
    using System.Windows;
    using BravaRex.Common;
    public class TelemetryMessageViewModel : ViewModelBase<TelemetryMessageViewModel>, ITelemetryMessageViewModel
    {
        private bool dontShowEnabled;

        private PerfTune.Managers.IStateManager stateManager;

        private ITelemetryManager teleManager = IoC.Resolve<ITelemetryManager>();

        /// <summary>
        /// The state manager is required, and construction asserts that it is not null.
        /// </summary>
        public TelemetryMessageViewModel(PerfTune.Managers.IStateManager stateMgr)
        {
            Contract.Assert(stateMgr != null, "stateManager must not be null");
            stateManager = stateMgr;
            RadioButtonSelected = string.Empty;
            this.dontShowEnabled = false;
        }

        /// <summary>
        /// Returned by TelemetryEnableKey for the view to pass to UpdateState; PopupEnabledKey
        /// below serves PopupEnableKey the same way.
        /// </summary>
        private const string TelemetryEnabledKey = "TelemetryIsEnabled";

        private const string PopupEnabledKey = "PopupIsEnabled";

        private const string TelemetryMessage = "The Intel® Extreme Tuning Utility collects information regarding the use of your system and software to provide you the best products, services and experiences possible. A unique identifier is associated with the data collected, however it is not used to identify or contact you. You can turn off this feature at any time by going to the Advanced tab page on the Settings dialog.";

        public string RadioButtonSelected { get; set; }

        public string TelemetryInfoMessage 
        {
            get
            {
                return TelemetryMessage;
            }
        }

        public string TelemetryEnableKey
        {
            get
            {
                return TelemetryEnabledKey;
            }
        }

        public string PopupEnableKey
        {
            get
            {
                return PopupEnabledKey;
            }
        }

        public bool DontShowEnabled
        {
            get
            {
                return this.dontShowEnabled;
            }

            set
            {
                this.dontShowEnabled = value;
                NotifyPropertyChanged(p => p.DontShowEnabled);
            }
        }

        /// <summary>
        /// Stores the value as invariant text, "True" or "False", so it reads the same under any
        /// culture; keyName is passed through as given.
        /// </summary>
        public void UpdateState(string keyName, bool value)
        {
                stateManager.UpdateState(keyName, value.ToString(CultureInfo.InvariantCulture));
        }              
    }
}
