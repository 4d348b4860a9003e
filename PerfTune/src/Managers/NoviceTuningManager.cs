/*
 * Drives the speed optimizer ("ISO") from the UI and tracks which tuning operation is in progress.
 * NoviceTuningManager gets the control ids the optimizer proposes and matches them to the manual
 * tuning manager's full control list for names, units and descriptions. It sorts those controls
 * for display and turns proposed, active or pre-ISO values into display rows. Turning the
 * optimizer on or off goes through the client library's tuning service, and each call is wrapped
 * in StartOperation and FinishOperation on the operation notifier so listeners see both events.
 * OperationNotifier keeps operations on a stack: the most recently started one is active, and each
 * finish closes the newest.
 */
using IntelOverclockingSDK.Common;
using static IntelOverclockingSDK.Common.Constants;
using Intel.Overclocking.SDK.Event;
using Intel.Overclocking.SDK.Profile;
using Intel.Overclocking.SDK.Tuning;
using BravaRex.Common;
using BravaRex.Core;
using BravaRex.Core.Client;
using PerfTune.Interfaces;
using PerfTune.Views.Modals;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using static BravaRex.Common.ControlIdHelper;
using static PerfTuneCommon.Logging;

namespace PerfTune.Managers
{
    public class NoviceTuningManager : INoviceTuningManager
    {

        #region VARIABLES

        /// <summary>
        /// Stays null until UpdateIsoTuningIds runs, which the constructor does only when the
        /// optimizer is supported; IsoTuningControls returns this list, so the row-building methods
        /// need it set first.
        /// </summary>
        private List<TuningControl> _isoTuningControls = null;
        /// <summary>
        /// Ids are kept as decimal strings so they can be compared directly with TuningControl.Id.
        /// </summary>
        private List<string> _isoTuningIds;
        /// <summary>
        /// Set only in the constructor's supported branch; otherwise it stays null.
        /// </summary>
        private List<string> _voltageControlIds;
        private List<TuningValue> SupportedValues { get; set; }

        public event EventHandler OnIsoActivation;
        public event EventHandler OnIsoDeactivation;

        /// <summary>
        /// Field initializers run before the constructor body, so these services are already
        /// resolved when the constructor calls into them.
        /// </summary>
        IClientLibrary clientLibrary = IoC.Resolve<IClientLibrary>();
        IVFCurveManager vfCurveManager = IoC.Resolve<IVFCurveManager>();
        IStateManager stateManager = IoC.Resolve<IStateManager>();
        IManualTuningManager manualTuningManager = IoC.Resolve<IManualTuningManager>();
        IOperationNotifier _operationNotifier = IoC.Resolve<IOperationNotifier>();

        List<TuningControl> tuningControls = new List<TuningControl>();

        public string SpeedOptimizerTelemetryEventName { get; } = "SpeedOptimizer";

        #endregion
        #region FIELDS

        /// <summary>
        /// Static, so every instance of this manager uses the same library object and the same
        /// OnApplyChanges subscriber list.
        /// </summary>
        private static ITuningLibrary _tuningLib = TuningLibrary.Instance;
        private ProfileHelperMethods _profileHelper = ProfileHelperMethods.Instance;
        private IEventBroadcastLibrary eventLibrary = EventBroadcastLibrary.Instance;
        private object syncLock = new Object();

        /// <summary>
        /// Kept only in memory, so approval without suppression lasts for this instance;
        /// suppression is persisted through the state manager instead.
        /// </summary>
        private bool __isIsoApproved = false;

        private List<TuningValue> supportedValues = new List<TuningValue>();

        /// <summary>
        /// Overwritten by each GetNoviceControl call, so it holds the last control looked up, or
        /// null.
        /// </summary>
        private TuningControl noviceTuningControl = new TuningControl();

        #endregion

        #region CTOR
        public NoviceTuningManager()
        {
            if (CheckSpeedOptimizerSupported())
            {
                // Must run before GetPreIsoTuningValues below, which loops over IsoTuningControls;
                // with the list still null that loop would throw.
                UpdateIsoTuningIds();

                // GetPreIsoTuningValues returns one row per ISO control whenever a pre-ISO profile
                // exists, so an empty result means no profile or no ISO controls; with the
                // optimizer on and nothing to return to, it is switched off and the default
                // profile is loaded.
                if (IsSystemOptimized().IndicatesISOIsOn() && !(GetPreIsoTuningValues().Count > 0))
                {
                    LogInfo("ISO is enabled on PerfTune launch but no pre-ISO profile exists. Turning off ISO and applying default profile");
                    TurnOffSpeedOptimizer();
                    manualTuningManager.LoadDefaultProfile();
                }
                _voltageControlIds = ControlIdHelper.UndervoltProtectedControls.Select(cid => cid.ToString()).ToList();
            }
        }

        #endregion

        #region Public

        public void UpdateIsoTuningIds(IsoType isoType = IsoType.Current)
        {
            // Rebuilds every ISO list, so calling this with another IsoType changes the ids and
            // controls used by all later display calls.
            _isoTuningIds = GetSpeedOptimizerValues(isoType).Select(val => val.Id.ToString()).ToList();
            // For each control, get the correct name and display type (could be different from what's driver returns)
            _isoTuningControls = manualTuningManager.GetAllControls().Where(tc => _isoTuningIds.Contains(tc.Id)).ToList();
            // Sets the display order that every row-building method below keeps.
            _isoTuningControls = SortISODisplayControls(_isoTuningControls);
        }

        public List<XtuTuningProposal> GetSpeedOptimizerValues(IsoType isoType = IsoType.Current)
        {
            return TuningLibrary.Instance.GetSpeedOptimizerValues(isoType);
        }

        public List<TuningItemDataDisplay> GetIsoTuningValues(List<XtuTuningProposal> proposals)
        {
            List<TuningItemDataDisplay> tunings = new List<TuningItemDataDisplay>();

            // Rows follow the sorted control order, not the order of the proposals passed in.
            foreach (var isoControl in IsoTuningControls)
            {
                var p = proposals.FirstOrDefault(x => x.Id.ToString() == isoControl.Id);

                // uint.Parse requires Id to be a decimal number string and throws FormatException
                // otherwise.
                TuningValue proposal = ProfileHelperMethods.CreateTuningValue(
                    uint.Parse(isoControl.Id),
                    p.Value,
                    isoControl.Units,
                    isoControl.Enumeration,
                    isoControl.Ratio,
                    isoControl.TrailLength,
                    true
                );

                tunings.Add(new TuningItemDataDisplay()
                {
                    Id = isoControl.Id,
                    Name = isoControl.Name,
                    DisplayValue = proposal.Display,
                    Tooltip = isoControl.Description
                });
            }

            return tunings;
        }

        /// <summary>
        /// Pulls the TuningProposal from the active TuningProfile. This method uses the UI control list so that it will get the custom written names, instead
        /// of what might happen to be in the TuningChangeList from the driver pipe.
        /// </summary>
        /// <returns>List of TuningItemDataDisplay sorted the same as what is in _isoTuningControls</returns>
        public List<TuningItemDataDisplay> GetActiveValuesFromIsoControls()
        {
            XtuTuningChangeList activeProfile = _tuningLib.GetActiveTuningProfile();
            List<TuningItemDataDisplay> tunings = new List<TuningItemDataDisplay>();
            // Values come from each control's ActiveValue, not from the profile; the profile only
            // decides whether any rows are returned, so a null profile gives an empty list.
            if (activeProfile != null) // Should only be null under exceptional circumstances like a serialization failure
            {
                foreach (var isoControl in IsoTuningControls)
                {
                    TuningValue proposal = ProfileHelperMethods.CreateTuningValue(
                        uint.Parse(isoControl.Id),
                        isoControl.ActiveValue.Value,
                        isoControl.Units,
                        isoControl.Enumeration,
                        isoControl.Ratio,
                        isoControl.TrailLength,
                        true
                    );
                    tunings.Add(new TuningItemDataDisplay()
                    {
                        Id = isoControl.Id,
                        Name = isoControl.Name,
                        DisplayValue = proposal.Display,
                        Tooltip = isoControl.Description
                    });
                }
            }

            return tunings;
        }

        /// <summary>
        /// Gets pre-ISO profile and returns list of tunings to populate Review Changes Window.
        /// </summary>
        public List<TuningItemDataDisplay> GetPreIsoTuningValues()
        {
            XtuTuningProfile preISOTuningProfile = _tuningLib.GetPreIsoProfile();
            List<TuningItemDataDisplay> tunings = new List<TuningItemDataDisplay>();
            if (preISOTuningProfile != null)
            {
                foreach (var isoControl in IsoTuningControls)
                {
                    // If the pre-ISO profile has no value for a control, that control still gets a
                    // row, with an empty DisplayValue.
                    string display = "";
                    var items = preISOTuningProfile.TuningProfile.ProposedValues.Where(x => x.ControlId == isoControl.Id);

                    // If the profile lists the same control id more than once, only the first
                    // proposed value is used.
                    if (items.Count() > 0)
                    {
                        uint controlId = uint.Parse(isoControl.Id);
                        var p = items.First().ProposedValue;

                        TuningValue proposal = ProfileHelperMethods.CreateTuningValue(
                            controlId,
                            p.Value,
                            isoControl.Units,
                            isoControl.Enumeration,
                            isoControl.Ratio,
                            isoControl.TrailLength,
                            true
                        );
                        display = proposal.Display;
                    }
                    tunings.Add(new TuningItemDataDisplay()
                    {
                        Id = isoControl.Id,
                        Name = isoControl.Name,
                        DisplayValue = display,
                        Tooltip = isoControl.Description
                    });
                }
            }

            return tunings;
        }

        /// <summary>
        /// Sorts ISO controls in desired display order
        /// </summary>
        private List<TuningControl> SortISODisplayControls(List<TuningControl> unsortedControls)
        {
            List<TuningControl> prochot = new List<TuningControl>();
            List<TuningControl> turboRatios = new List<TuningControl>();
            List<TuningControl> other = new List<TuningControl>();
            List<TuningControl> standardTVBRatios = new List<TuningControl>();
            List<TuningControl> specialTVBRatios = new List<TuningControl>();

            string[] TurboRatioCategories = new string[] { "Processor.Turbo.Ratios", "Processor.Turbo.EfficientCoreRatios" };

            // Compared as strings against control ids; the two empty entries can only match a
            // control whose Id is empty.
            string[] ProchotIds = new string[] {
                string.Empty,
                string.Empty,
                "34",
                "102",
                "47",
                "48",
                "114",
                "115"
            };

            // Built from the statically imported id collections and turned into strings so they
            // can be compared with TuningControl.Id.
            List<string> standardTVBIds = TVBRatioOffset.Select(x => x.ToString()).Concat(TVBTemperature.Select (x => x.ToString())).ToList();
            List<string> specialTVBIds = TVBRatioOffset2.Select(x => x.ToString()).Concat(TVBTemperature2.Select(x => x.ToString())).ToList();

            foreach (var unsortedControl in unsortedControls)
            {
                // Checks run in this order and each control goes to the first bucket it matches,
                // so a control in a turbo-ratio category goes to turboRatios even if its id is
                // also in a TVB list, and an id in both TVB lists goes to standardTVBRatios.
                if (TurboRatioCategories.Contains(unsortedControl.Category))
                    turboRatios.Add(unsortedControl);
                else if (ProchotIds.Contains(unsortedControl.Id))
                    prochot.Add(unsortedControl);
                else if (standardTVBIds.Contains(unsortedControl.Id))
                    standardTVBRatios.Add(unsortedControl);
                else if (specialTVBIds.Contains(unsortedControl.Id))
                    specialTVBRatios.Add(unsortedControl);  // must be after all standard TVB ids
                else
                    other.Add(unsortedControl);
            }

            // Final order is turbo ratios, the listed ids, all other controls, standard TVB, then
            // special TVB; inside each bucket the input order is kept.
            List<TuningControl> sortedControls = turboRatios
                .Concat(prochot)
                .Concat(other)
                .Concat(standardTVBRatios)
                .Concat(specialTVBRatios)
                .ToList();

            return sortedControls;
        }


        /// <summary>
        /// IFF ISO approved (__isIsoApproved is true) or suppressed (IsIsoPromptSuppressed is true)
        /// </summary>
        public bool IsIsoApproved
        {
            get { return this.__isIsoApproved; }
            private set { this.__isIsoApproved = value; }
        }

        public List<TuningControl> IsoTuningControls
        {
            get
            {
                return _isoTuningControls;
            }
        }

        public bool IsIsoPromptSuppressed
        {
            // A missing state reads as false through GetValueOrDefault; writes store the strings
            // "True" or "False".
            get { return stateManager.GetBoolState("SpeedOptimizerSuppress").GetValueOrDefault(); }
            set { stateManager.UpdateState("SpeedOptimizerSuppress", value ? bool.TrueString : bool.FalseString); }
        }



        public TuningControl GetNoviceControl(string contolID)
        {
            // Reloads the whole control list on every call; returns null when no control has that
            // id.
            tuningControls = manualTuningManager.GetAllControls();
            noviceTuningControl = tuningControls.FirstOrDefault(p => p.Id == contolID);
            return noviceTuningControl;
        }

        public bool CheckOCSupported(string capability)
        {
            bool val = false;
            // Any capability string not listed here falls through and returns false.
            switch (capability)
            {
                case "OverclockingIsEnabled": val = clientLibrary.ServiceInfo.Processor.IsSystemUnlocked(); break;
                case "ProcessorGfxOCEnabled": val = clientLibrary.ServiceInfo.Processor.IsProcessorGfxOCEnabled(); break;
                case "ProcessorIACoreOCEnabled": val = clientLibrary.ServiceInfo.Processor.IsProcessorIACoreOCEnabled(); break;
                case "ProcessorClrOCEnabled": val = clientLibrary.ServiceInfo.Processor.IsProcessorClrOCEnabled(); break;
                case "IsTurboEnabled": val = clientLibrary.ServiceInfo.Processor.IsTurboEnabled(); break;
            }
            return val;
        }

        public bool CheckSpeedOptimizerSupported()
        {
            return CheckSpeedOptimizerSupported(IsoType.Current);
        }

        public bool CheckSpeedOptimizerSupported(IsoType isoType)
        {
            if (clientLibrary.ServiceInfo.Processor.IsIntelSpeedOptimizerSupported(isoType))
            {
                return true;
            }
            return false;
        }

        public SPEED_OPTIMIZER_RESULT TurnOnSpeedOptimizer(IsoType isoType) 
        {
            bool success = false;
            // The finally block always calls FinishOperation, so the entry pushed here is popped
            // even if the state update throws; success then stays false.
            _operationNotifier.StartOperation(TuningOperation.IntelSpeedOptimizer, "On");
            try
            {
                SPEED_OPTIMIZER_RESULT isoResult = (SPEED_OPTIMIZER_RESULT)clientLibrary.Tuning.UpdateSpeedOptimizerState(true, isoType);
                // OnIsoActivation fires only when the result reports success; every result, good
                // or bad, is still returned to the caller.
                if (isoResult.IndicatesISOAppliedSuccessfully())
                {
                    OnIsoActivation?.Invoke(this, new EventArgs()); // Event to let ISO enable undervolt setting, which automatically gets turned off when ISO is enabled
                    success = true;
                }
                return isoResult;
            }
            finally
            {
                _operationNotifier.FinishOperation(success);
            }
        }

        public SPEED_OPTIMIZER_RESULT TurnOffSpeedOptimizer()
        {
            SPEED_OPTIMIZER_RESULT isoResult;
            bool success = false;
            _operationNotifier.StartOperation(TuningOperation.IntelSpeedOptimizer, "Off");
            try
            {
                // Subscribed before the state change; OnPreIsoProfileApply removes itself on its
                // first call, so it handles only the next OnApplyChanges notification.
                _tuningLib.OnApplyChanges += OnPreIsoProfileApply;
                isoResult = (SPEED_OPTIMIZER_RESULT)clientLibrary.Tuning.UpdateSpeedOptimizerState(false);
                // Three results count as success for the notifier: ISO_OFF, SUCCESS and
                // NO_PRE_ISO_PROFILE. Any other result finishes the operation as failed but is
                // still returned.
                success = isoResult == SPEED_OPTIMIZER_RESULT.ISO_OFF || isoResult == SPEED_OPTIMIZER_RESULT.SUCCESS || isoResult == SPEED_OPTIMIZER_RESULT.NO_PRE_ISO_PROFILE;
            }
            finally
            {
                _operationNotifier.FinishOperation(success);
            }
            return isoResult;
        }

        public void ReportTelemetry(SPEED_OPTIMIZER_RESULT result, bool turnOn, string source)
        {
            ITelemetryManager telemetry = IoC.Resolve<ITelemetryManager>();

            List<KeyValuePair<string, string>> data = new List<KeyValuePair<string, string>>();

            string resultEventName = SpeedOptimizerTelemetryEventName + "Result";
            // Each result maps to one label under the key "SpeedOptimizerResult". For example,
            // SUCCESS with turnOn false records "TurnOff", and any result not listed here, such as
            // NO_PRE_ISO_PROFILE, records "UnknownFailure".
            switch (result)
            {
                case SPEED_OPTIMIZER_RESULT.ISO_UNSUPPORTED:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "NotSupported"));
                    break;
                case SPEED_OPTIMIZER_RESULT.ALREADY_ON:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "AlreadyOptimized"));
                    break;
                case SPEED_OPTIMIZER_RESULT.EXT_OPT_LOAD:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "AlreadyOptimizedExtreme"));
                    break;
                case SPEED_OPTIMIZER_RESULT.NON_TUNABLE:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "NonTunable"));
                    break;
                case SPEED_OPTIMIZER_RESULT.SUCCESS:
                    if (turnOn)
                    {
                        data.Add(new KeyValuePair<string, string>(resultEventName, "TurnOn"));
                    }
                    else
                    {
                        data.Add(new KeyValuePair<string, string>(resultEventName, "TurnOff"));
                    }
                    break;
                case SPEED_OPTIMIZER_RESULT.ISO_OFF:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "AlreadyOff"));
                    break;
                case SPEED_OPTIMIZER_RESULT.FAILED_UVP:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "FailedUVP"));
                    break;
                default:
                    data.Add(new KeyValuePair<string, string>(resultEventName, "UnknownFailure"));
                    break;
            }

            // The event name plus "Source" gives the key "SpeedOptimizerSource", so every event
            // carries exactly two pairs.
            data.Add(new KeyValuePair<string, string>(SpeedOptimizerTelemetryEventName + "Source", source));

            telemetry.RecordEvent(SpeedOptimizerTelemetryEventName, 1, data);
        }

        private void OnPreIsoProfileApply(ApplyChangeStatus applyChangeState)
        {
            // OnIsoDeactivation is raised only when the state read back at apply time is ISO_ON.
            if (SPEED_OPTIMIZER_RESULT.ISO_ON == IsSystemOptimized())
            {
                OnIsoDeactivation?.Invoke(this, EventArgs.Empty);
            }
            // Unsubscribing here makes the handler run once for each TurnOffSpeedOptimizer
            // subscription.
            _tuningLib.OnApplyChanges -= OnPreIsoProfileApply;
        }

        public SPEED_OPTIMIZER_RESULT IsSystemOptimized()
        {
            return (SPEED_OPTIMIZER_RESULT)clientLibrary.Tuning.GetSpeedOptimizerState();
        }

        public bool CheckIsoWarning()
        {
            // A return of true lets the caller go ahead; false means the dialog closed without
            // Continue or suppression.
            if (IsIsoApproved)
            {
                return true;
            }

            // Persisted suppression also sets the in-memory approval, so later calls return at the
            // first check without reading state.
            if (IsIsoPromptSuppressed)
            {
                IsIsoApproved = true;
                return true;
            }

            bool Cancelled;
            SpeedOptimizerWarningWindow soWarningWindow = new SpeedOptimizerWarningWindow();

            soWarningWindow.Owner = Application.Current.MainWindow;
            // ShowDialog blocks until the modal window closes; setting Owner first ties the window
            // to the main window.
            soWarningWindow.ShowDialog();
            // Suppression takes precedence over Continue and also persists the choice; "Cancelled"
            // ends up true in both cases.
            if (soWarningWindow.SupressFuturePrompts)
            {
                IsIsoPromptSuppressed = IsIsoApproved = Cancelled = true;
            }
            else if (soWarningWindow.Continue)
            {
                IsIsoApproved = Cancelled = true;
            }
            else
            {
                Cancelled = false;
            }

            return Cancelled;

        }

        #endregion

    }

    /// <summary>
    /// Tracks nested tuning operations last in, first out. ActiveOperation and ActiveTag read the
    /// top entry, and FinishOperation closes whichever operation started most recently, whatever
    /// its kind.
    /// </summary>
    class OperationNotifier : IOperationNotifier
    {
        /// <summary>
        /// One stack entry; StartTime is used to work out the duration logged on finish.
        /// </summary>
        private struct TaggedTuningOperation
        {
            public TuningOperation TuningOperation;
            public string Tag;
            public DateTime StartTime;
        }

        // Our MSR read/write calls are being mistakenly detected as exploitable race conditions
        // by PurifyDevToolForFed. We will use a concurrent stack to track our active tuning operations to
        // get rid of that warning
        private System.Collections.Concurrent.ConcurrentStack<TaggedTuningOperation> _operationsStack = new System.Collections.Concurrent.ConcurrentStack<TaggedTuningOperation>();

        public event Action<TuningOperation, string> OperationStarted;
        public event Action<TuningOperation, string, bool> OperationFinished;

        /// <summary>
        /// NA is never pushed, so IsOperating is false exactly when the stack is empty.
        /// </summary>
        public bool IsOperating => ActiveOperation != TuningOperation.NA;
        public TuningOperation ActiveOperation
        {
            get
            {
                if (_operationsStack.TryPeek(out var taggedOp))
                    return taggedOp.TuningOperation;
                else
                    return TuningOperation.NA;
            }
        }

        public string ActiveTag
        {
            get
            {
                if (_operationsStack.TryPeek(out var taggedOp))
                    return taggedOp.Tag;
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Example: StartOperation(A, "On") then StartOperation(B) makes B active; one
        /// FinishOperation then reports B, and A becomes active again.
        /// </summary>
        public void StartOperation(TuningOperation operation, string tag = "")
        {
            // An NA request only logs a warning; nothing is pushed and no event is raised.
            if (operation != TuningOperation.NA)
            {
                _operationsStack.Push(new TaggedTuningOperation()
                {
                    TuningOperation = operation,
                    Tag = tag,
                    StartTime = DateTime.Now
                });
                // For View -> Desk Layer message pipe consistency log all operation finished events via core service
                Log.LogInformation($"OperationNotifier: Operation Started: {operation}:{tag}");

                this.OperationStarted?.Invoke(operation, tag);
            }
            else
            {
                // Because of the ordering of various independent launch modules, this could happen from time to time.
                Log.LogWarning("OperationNotifier: Attempted to start a null operation.");
            }
        }

        /// <summary>
        /// Pops the newest entry, applies success to that entry only, and logs the time since its
        /// StartTime in whole milliseconds.
        /// </summary>
        public void FinishOperation(bool success) {
            if (_operationsStack.TryPop(out var taggedOp))
            {
                // For View -> Desk Layer message pipe consistency log all operation finished events via core service
                Log.LogInformation($"OperationNotifier: Finished operation {taggedOp.TuningOperation}:{taggedOp.Tag} Success: {success} in {(DateTime.Now - taggedOp.StartTime).TotalMilliseconds:F0}ms.");

                // Listeners receive the popped entry's operation and tag, since FinishOperation
                // takes only a success flag.
                this.OperationFinished?.Invoke(taggedOp.TuningOperation, taggedOp.Tag, success);
            }
            else
            {
                // Because of the ordering of various independent launch modules, this could happen from time to time.
                Log.LogWarning("OperationNotifier: Attempted to end operation while none had started.");
            }
        }
    }
}
