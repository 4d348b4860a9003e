/*
 * Keeps the manual-tuning view of the tuning model: it copies the model's controls once, filters
 * and decorates them for display, tracks which controls have pending proposals, and forwards
 * propose, apply, discard and reboot requests to the model. Initialize must run before most
 * members, because it resolves the state store behind the step-size properties, snapshots the
 * default controls and hooks the model events. Those events route into UpdateProposedProfile. That
 * method pairs the model's proposed list with the cached controls, maintains proposedChanges and
 * recomputes ApplyValid, RebootRequired and ForceRebootAllowed. User step sizes narrow each
 * control's possible values through FilterPossibleValues, which always starts from the default
 * snapshot. Propose and apply calls are bracketed by the operation notifier, whose events also
 * track the name of a proposed profile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Intel;
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using XtuCoreClient;

namespace PerfTune.Managers
{
	/// <summary>
	/// Exposes an interface to manage manual tuning for PerfTune
	/// </summary>
	public class ManualTuningManager : IManualTuningManager
	{
		/// <summary>
		/// Keys under which the user's step sizes are stored in the state manager. A stored value
		/// is read back only if it appears in the matching valid list built by
		/// GenerateValidStepSize.
		/// </summary>
		const string PowerStepSizeKey = "StepSizePower";
		const string VoltageStepSizeKey = "StepSizeVoltage";
		const string CurrentStepSizeKey = "StepSizeCurrent";
		const string TimeDurationStepSizeKey = "StepSizeTime";
		const string BclkStepSizeKey = "StepSizeBclk";
		/// <summary>
		/// Telemetry event names: one event after each apply, one per distinct changed control
		/// name, and one before a reboot.
		/// </summary>
		const string TuningEventName = "ApplyTuning";
		const string TuneControlEventName = "TuneControl";
		const string RebootRequiredTeleEventName = "RebootRequired";
		private IPerfTuneModel perfTuneModel;
		private IErrorReporter _errorReporter;
		private IControlSettings controlSettings;
		private IRestartManager restartManager;
		/// <summary>
		/// Resolved in Initialize rather than in the constructor, so the step-size properties can
		/// only be read after Initialize has run.
		/// </summary>
		private IStateManager savedSettings;

		/// <summary>
		/// Stay zero until GenerateValidStepSize finds a default control with the matching units.
		/// Until then the valid lists are empty, and every step-size getter returns this zero.
		/// </summary>
		private decimal defaultPowerStepSize;
		private decimal defaultVoltageStepSize;
		private decimal defaultCurrentStepSize;
		private decimal defaultTimeStepSize;
		private decimal defaultBclkStepSize;

		/// <summary>
		/// Parameterless entry point that resolves every dependency from the IoC container and
		/// chains to the main constructor.
		/// </summary>
		public ManualTuningManager() : this(IoC.Resolve<IPerfTuneModel>(),
											IoC.Resolve<IControlSettings>(),
											IoC.Resolve<IRestartManager>(),
											IoC.Resolve<IOperationNotifier>(),
											IoC.Resolve<IErrorReporter>())
		{
		}

		/// <summary>
		/// Cached controls with a pending proposal, keyed by control id. UpdateProposedProfile adds
		/// and prunes entries, and DiscardChanges clears any leftovers. The count drives ApplyValid
		/// and the reboot flags.
		/// </summary>
		private Dictionary<string, TuningControl> proposedChanges = new Dictionary<string, TuningControl>();
		/// <summary>
		/// Controls exposed to the views: the model's controls that survive InitializeControl, plus
		/// the synthetic compound controls added by the Setup methods.
		/// </summary>
		private List<TuningControl> tuningControls = new List<TuningControl>();
		/// <summary>
		/// Field-by-field copies of the model's controls, made by CopyDefaultControls before
		/// InitializeAllControls changes the live ones. Filtering always starts from these copies,
		/// so narrowing a control for one step size doesn't limit the values offered for another.
		/// </summary>
		private List<TuningControl> defaultTuningControls = new List<TuningControl>();

		private List<decimal> powerValidStepSizeList = new List<decimal>();
		private List<decimal> voltageValidStepSizeList = new List<decimal>();
		private List<decimal> currentValidStepSizeList = new List<decimal>();
		private List<decimal> timeValidStepSizeList = new List<decimal>();
		private List<decimal> bclkValidStepSizeList = new List<decimal>();

		/// <summary>
		/// Ids of the VF-curve offset controls and three related ratio controls, each mapped to its
		/// enabled state when it was recorded. It is filled only on client platforms.
		/// EnableVFCurveControls restores from it, and while areVFControlsDisabled is set,
		/// UpdateProposedProfile leaves these controls' enabled flag alone.
		/// </summary>
		private Dictionary<string, bool> vfCurveControlsEnabledDict = new Dictionary<string, bool>();

		private bool userChangedStepSize = false;
		private bool areVFControlsDisabled = false;
		private UiPlatformDetect uiPlatformDetect = null;

		public ManualTuningManager(IPerfTuneModel tuningModel, IControlSettings ctrl, IRestartManager restart, IOperationNotifier operationNotifier, IErrorReporter errorReporter)
		{
			// Read later by InitializeAllControls to decide whether the VF-curve naming and
			// bookkeeping runs.
			uiPlatformDetect = IoC.Resolve<UiPlatformDetect>();
			restartManager = restart;
			controlSettings = ctrl;
			perfTuneModel = tuningModel;
			_operationNotifier = operationNotifier;
			_errorReporter = errorReporter;
			// These two handlers keep _proposedProfileName in step with profile proposals, so
			// ApplyChanges and error reports can tell a profile apply from a volatile one.
			_operationNotifier.OperationStarted += _operationNotifier_OperationStarted;
			_operationNotifier.OperationFinished += _operationNotifier_OperationFinished;
		}

		/// <summary>
		/// Remembers the tag of a starting profile proposal. Other operations leave the name as it
		/// is.
		/// </summary>
		private void _operationNotifier_OperationStarted(TuningOperation operation, string tag)
		{
			if (operation == TuningOperation.ProfileProposal)
				_proposedProfileName = tag;
		}

		private void _operationNotifier_OperationFinished(TuningOperation operation, string tag, bool success)
		{
			// Clears the name when any other operation succeeds or when a profile proposal fails.
			// For example, a profile proposal "X" that succeeds keeps "X". A later ApplyChanges
			// then runs as ProfileApply "X" and clears it on success. A successful manual control
			// change in between clears it too, and the apply then runs as Volatile.
			if ((success && operation != TuningOperation.ProfileProposal) ||
				(!success && operation == TuningOperation.ProfileProposal))
			{
				_proposedProfileName = string.Empty;
			}
		}

		/// <summary>
		/// Raised from UpdateStates after ApplyValid and the reboot flags are recomputed.
		/// </summary>
		public event EventHandler OnTuningStateChanged;

		/// <summary>
		/// Raised from the UserChangedStepSize setter once every control has been refiltered.
		/// </summary>
		public event EventHandler OnStepValueChanged;

		public event Action OnTuningModeChanged;

		/// <summary>
		/// The mode the AC/DC profile switching puts the manual tuning in; that switching
		/// (PowerProfileManager) stays out of this build, so the mode stays DisplayAC.
		/// </summary>
		public ManualTuningMode TuningMode { get; private set; }

		/// <summary>
		/// True when at least one pending proposal is settable. Recomputed in UpdateStates.
		/// </summary>
		public bool ApplyValid { get; private set; }

		public bool RebootRequired { get; private set; }

		/// <summary>
		/// Never true while RebootRequired is true; UpdateStates enforces this.
		/// </summary>
		public bool ForceRebootAllowed { get; private set; }

		/// <summary>
		/// Set to true in Initialize and not reset anywhere in this class.
		/// </summary>
		public bool IsCustomMemoryProposed { get; private set; }

		/// <summary>
		/// The thread that called Initialize.
		/// </summary>
		public Thread UIThread { get; private set; }
		public List<Drive> Drives { get; private set; }

		private string _proposedProfileName;
		private IOperationNotifier _operationNotifier;

		public decimal PowerStepSize
		{
			get
			{
				// The stored step is used only when a value is present and it is one of the valid
				// sizes. With the power list {125, 250, 500, 1000, 2000}, a stored 250 is
				// returned, while a stored 300 falls back to defaultPowerStepSize, 125.
				var powerStepSizeAsDouble = savedSettings.GetDoubleState(PowerStepSizeKey);
				if (!powerStepSizeAsDouble.Equals(null) && powerValidStepSizeList.Contains((decimal)powerStepSizeAsDouble.Value))
				{
					return (decimal)powerStepSizeAsDouble.Value;
				}
				return defaultPowerStepSize;
			}
			set
			{
				// Stores without validating or refiltering. An out-of-list value is simply ignored
				// by the getter, and the controls change only when UserChangedStepSize is set
				// afterwards.
				savedSettings.UpdateState(PowerStepSizeKey, (double)value);
			}
		}

		/// <summary>
		/// Returns the list object itself. GenerateValidStepSize replaces the field, so a reference
		/// taken before Initialize keeps pointing at the earlier empty list.
		/// </summary>
		public List<decimal> PowerPossibleValidStepSize
		{
			get
			{
				return powerValidStepSizeList;
			}
		}

		/// <summary>
		/// Set true by SetUpUserStepValue when any settable, enabled watt control exists, and set
		/// false by GenerateValidStepSize when no default control uses watts. Nothing else in this
		/// class resets it.
		/// </summary>
		public bool PowerControlsAvailable { get; private set; }

		public decimal VoltageStepSize
		{
			get
			{
				// Same rule as PowerStepSize, against the list {1, 5, 10} with a default of 5.
				var voltageStepsizeAsDouble = savedSettings.GetDoubleState(VoltageStepSizeKey);
				if (!voltageStepsizeAsDouble.Equals(null) && voltageValidStepSizeList.Contains((decimal)voltageStepsizeAsDouble.Value))
				{
					return (decimal)voltageStepsizeAsDouble.Value;
				}
				return defaultVoltageStepSize;
			}
			set
			{
				savedSettings.UpdateState(VoltageStepSizeKey, (double)value);
			}
		}

		public List<decimal> VoltagePossibleValidStepSize
		{
			get
			{
				return voltageValidStepSizeList;
			}
		}

		/// <summary>
		/// Only "V" controls set this flag; "mV" controls are filtered with the voltage step but
		/// never mark it.
		/// </summary>
		public bool VoltageControlsAvailable { get; private set; }

		public decimal CurrentStepSize
		{
			get
			{
				// Same rule as PowerStepSize, against the list {250, 500, 1000, 2000} with a
				// default of 250.
				var currentStepSizeAsDouble = savedSettings.GetDoubleState(CurrentStepSizeKey);
				if (!currentStepSizeAsDouble.Equals(null) && currentValidStepSizeList.Contains((decimal)currentStepSizeAsDouble.Value))
				{
					return (decimal)currentStepSizeAsDouble.Value;
				}
				return defaultCurrentStepSize;
			}
			set
			{
				savedSettings.UpdateState(CurrentStepSizeKey, (double)value);
			}
		}

		public List<decimal> CurrentPossibleValidStepSize
		{
			get
			{
				return currentValidStepSizeList;
			}
		}

		public bool CurrentControlsAvailable { get; private set; }

		public decimal TimeDurationStepSize
		{
			get
			{
				// Same rule as PowerStepSize, against the list {250, 500, 1000} with a default of
				// 1000.
				var timeDurationStepSizeAsDouble = savedSettings.GetDoubleState(TimeDurationStepSizeKey);
				if (!timeDurationStepSizeAsDouble.Equals(null) && timeValidStepSizeList.Contains((decimal)timeDurationStepSizeAsDouble.Value))
				{
					return (decimal)timeDurationStepSizeAsDouble.Value;
				}
				return defaultTimeStepSize;
			}
			set
			{
				savedSettings.UpdateState(TimeDurationStepSizeKey, (double)value);
			}
		}

		public List<decimal> TimePossibleValidStepSize
		{
			get
			{
				return timeValidStepSizeList;
			}
		}

		public bool TimeControlsAvailable { get; private set; }

		public decimal BclkStepSize
		{
			get
			{
				// Same rule as PowerStepSize, against the list {100, 500, 1000} with a default of
				// 100.
				var bclkStepSizeAsDouble = savedSettings.GetDoubleState(BclkStepSizeKey);
				if (!bclkStepSizeAsDouble.Equals(null) && bclkValidStepSizeList.Contains((decimal)bclkStepSizeAsDouble.Value))
				{
					return (decimal)bclkStepSizeAsDouble.Value;
				}
				return defaultBclkStepSize;
			}
			set
			{
				savedSettings.UpdateState(BclkStepSizeKey, (double)value);
			}
		}

		public List<decimal> BclkPossibleValidStepSize
		{
			get
			{
				return bclkValidStepSizeList;
			}
		}

		/// <summary>
		/// Set true by SetUpUserStepValue only for the controls with id 1 or 32005, and only when
		/// such a control is settable and enabled.
		/// </summary>
		public bool BclkControlAvailable { get; private set; }

		public bool UserChangedStepSize
		{
			get
			{
				return userChangedStepSize;
			}

			// Refilters every control with the step sizes currently stored before recording the
			// flag and raising OnStepValueChanged. The step-size properties therefore have to be
			// written before this is set. Setting it to false still refilters.
			set
			{
				SetUpUserStepValue(tuningControls);
				userChangedStepSize = value;
				if (OnStepValueChanged != null)
				{
					OnStepValueChanged.Invoke(this, new EventArgs());
				}
			}
		}

		public bool EnableBootPersistence
		{
			get
			{
				return perfTuneModel.EnableBootPersistence;
			}

			set
			{
				perfTuneModel.EnableBootPersistence = value;
			}
		}

		/// <summary>
		/// The order matters. savedSettings must exist before InitializeAllControls, because
		/// SetUpUserStepValue reads the step sizes. CopyDefaultControls must run first, because
		/// GenerateValidStepSize and the filtering read the default copies.
		/// </summary>
		public void Initialize()
		{
			Log.LogImportant("Initializing Manual tuning Manager");

			// Falls back to the container when the constructor was given no model.
			if (perfTuneModel == null)
			{
				perfTuneModel = IoC.Resolve<IPerfTuneModel>();
			}

			savedSettings = IoC.Resolve<IStateManager>();
			Contract.Assert(savedSettings != null, "savedSettings must not be null");

			this.UIThread = Thread.CurrentThread;
			Contract.Assert(this.perfTuneModel != null, "perfTuneModel must not be null");
			// Both state events rebuild the proposal view from the active profile through
			// ReactToApply. Proposal events go through OnProposeStateChanged with the new proposed
			// list.
			this.perfTuneModel.OnStateChanged += this.ReactToApply;
			this.perfTuneModel.OnActiveStateChanged += this.ReactToApply;
			this.perfTuneModel.OnProposeStateChange += this.OnProposeStateChanged;
			IsCustomMemoryProposed = true;

			CopyDefaultControls();
			InitializeAllControls();

			Log.LogImportant("Manual tuning Manager Initialized");
		}

		public XtuTuningChangeList GetProposedProfile()
		{
			Logging.LogInfo("GetProposedProfile called");

			return this.perfTuneModel.GetProposedProfile();
		}

		public XtuTuningChangeList GetActiveProfile()
		{
			Logging.LogInfo("GetActiveProfile called");

			return this.perfTuneModel.GetActiveProfile();
		}

		public List<TuningControl> GetControls()
		{
			return tuningControls;
		}

		public List<TuningControl> GetRealTimeMemoryControls()
		{
			// The category fields compared here are split out of the dotted Category string in
			// InitializeControl.
			return this.tuningControls.Where(p => p.PrimaryCategory == "RealTimeMemory" && p.SubCategory1 == "Timings").ToList();
		}

		public TuningControl GetTuningControlForControlId(uint controlid)
		{
			// Ids are held as decimal strings, so the number is formatted before comparing. An
			// unknown id is logged and null is returned.
			var control = tuningControls.FirstOrDefault(x => x.Id.Equals(controlid.ToString()));

			if (control == null)
			{
				Logging.LogError(string.Format("control is not in available controls: {0}", controlid));
			}

			return control;
		}

		public List<TuningControl> GetAllControls()
		{
			// Returns the model's full list, not the filtered and decorated tuningControls.
			return this.perfTuneModel.GetAllControls();
		}

		public int GetProposedChangesCount()
		{
			return this.proposedChanges.Count();
		}

		public int GetProposedRealTimeMemoryChangesCount()
		{
			// Uses the same category pair as GetRealTimeMemoryControls, applied to the pending
			// proposals only.
			var realTimeMemoryChanges = this.proposedChanges.Values.Where(p => p.PrimaryCategory == "RealTimeMemory" && p.SubCategory1 == "Timings").ToList();

			return realTimeMemoryChanges.Count();
		}

		/// <summary>
		/// Returns false without touching the model while another operation is running. Proposing
		/// the value the control already has returns true with no operation started. Otherwise it
		/// brackets a single model proposal with StartOperation and FinishOperation.
		/// </summary>
		public bool ProposeChange(TuningControl control, TuningValue newValue, TuningOperation operationOverride = TuningOperation.ControlChanges)
		{
			if (!_operationNotifier.IsOperating)
			{
				Logging.LogInfo("ProposeChange called");
				Contract.Assert(control != null, "control must not be null");

				XtuTuningChangeList proposedProfile = null;
				bool success = true;

				if (control.ProposedValue != newValue)
				{

					// Blocks switching an undervolt-protected voltage-mode control from an active
					// value of 1 to a proposed 0: the dialog is shown and false is returned before
					// any operation starts. The && chain short-circuits, so uint.Parse only runs
					// on undervolt-protected controls.
					if (control.IsUndervoltProtected && ControlIdHelper.VoltageModeControls.ToList().Contains(uint.Parse(control.Id)) && newValue.Value.Equals(0m) && control.ActiveValue.Value.Equals(1m))
					{
						Logging.LogInfo("Displaying voltage mode change dialog");
						ShowVoltageModeProposeWindow();
						return false;
					}

					_operationNotifier.StartOperation(operationOverride);

					try
					{
						// The model reports a failed call through result, and that failure is sent
						// to the error reporter with the running operation and any profile name.
						var result = perfTuneModel.ProposeChange(control, newValue, out proposedProfile);
						if (!result)
						{
							_errorReporter.ReportError(new TuningError()
							{
								Operation = _operationNotifier.ActiveOperation,
								ProfileName = _proposedProfileName,
								Result = result,
								Timestamp = DateTime.Now
							});
							success = false;
						}
					}
					finally
					{
						// Success also requires that the control's proposed value actually became
						// newValue during the call. A model call that returns true without writing
						// the proposal back still counts as a failure.
						if (control.ProposedValue != newValue)
							success = false;

						// Runs even when the model throws, so the notifier never stays in the
						// operating state.
						_operationNotifier.FinishOperation(success);
					}
				}

				return success;
			}
			else
			{
				Log.LogError($"Attempted to propose a value while an operation ({_operationNotifier.ActiveOperation}) was running.");
				return false;
			}
		}

		/// <summary>
		/// The voltage-mode prompt of the three propose paths, kept apart so that only it needs
		/// the window.
		/// </summary>
		private static void ShowVoltageModeProposeWindow()
		{
			// ShowDialog blocks until the user closes the modal. Being a WPF window, it has to be
			// created on the UI thread.
			var vmpw = new Views.Modals.VoltageModeProposeWindow();
			vmpw.Owner = Application.Current.MainWindow;
			vmpw.ShowDialog();
		}

		/// <summary>
		/// Unlike ProposeChange, a blocked voltage-mode switch is also removed from the caller's
		/// list, because IsVoltageModeChangeInChangeList is asked to remove it. The whole request
		/// is then abandoned with false.
		/// </summary>
		public bool ProposeChanges(XtuTuningChangeList changes, TuningOperation operationOverride = TuningOperation.ControlChanges)
		{
			bool success = true;

			if (!_operationNotifier.IsOperating)
			{
				if (IsVoltageModeChangeInChangeList(changes, true))
				{
					Logging.LogInfo("Displaying voltage mode change dialog");
					ShowVoltageModeProposeWindow();
					return false;
				}

				_operationNotifier.StartOperation(operationOverride);

				try
				{
					// The final proposed profile from the model isn't used here; the result alone
					// decides success.
					var result = perfTuneModel.ProposeChange(changes, false, out var finalProposedProfile);

					if (!result)
					{
						_errorReporter.ReportError(new TuningError()
						{
							Operation = _operationNotifier.ActiveOperation,
							ProfileName = _proposedProfileName,
							Result = result,
							Timestamp = DateTime.Now
						});
						success = false;
					}
				}
				finally
				{
					_operationNotifier.FinishOperation(success);
				}
			}
			else
			{
				Log.LogError($"Attempted to propose values while an operation ({_operationNotifier.ActiveOperation}) was running.");
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Runs without the IsOperating guard and without starting an operation. Blocked
		/// voltage-mode items are removed from the profile and the dialog is shown, but the rest of
		/// the profile is still proposed.
		/// </summary>
		public TuningResult ProposeProfile(XtuTuningChangeList profile)
		{
			Logging.LogInfo("ProposeProfile Called");

			Contract.Assert(profile != null, "profile must not be null");

			bool voltageModeChange = IsVoltageModeChangeInChangeList(profile, true);

			XtuTuningChangeList proposedProfile = null;

			if (voltageModeChange)
			{
				Logging.LogInfo("Displaying voltage mode change dialog");
				ShowVoltageModeProposeWindow();
			}

			TuningResult result = perfTuneModel.ProposeChange(profile, true, out proposedProfile);


			if (!result)
			{
				// When a voltage-mode item was stripped, a model failure is reported to the caller
				// as a user cancellation, and nothing goes to the error reporter.
				if (voltageModeChange)
				{
					return new TuningResult(TuningErrorCode.UserCanceled);
				}
				_errorReporter.ReportError(new TuningError()
				{
					Operation = _operationNotifier.ActiveOperation,
					ProfileName = _proposedProfileName,
					Result = result,
					Timestamp = DateTime.Now
				});
				Logging.LogError("Propose Profile call failed");
			}

			// Expects the model to fill the out profile even when the proposal failed.
			Contract.Assert(proposedProfile != null, "proposedProfile must not be null");

			return result;
		}

		//Returns true if there was some adaptive change made to voltage-mode settings, removes those settings from the changeList if desired
		private bool IsVoltageModeChangeInChangeList(XtuTuningChangeList profile, bool removeItem = false)
		{
			var returnValue = false;
			var itemsToRemove = new List<TuningItem>();

			List<uint> voltageModeControls = ControlIdHelper.VoltageModeControls.ToList();

			foreach (var tuningItem in profile.ProposedValues)
			{
				TuningValue proposedValue = tuningItem.ProposedValue;
				if (uint.TryParse(tuningItem.ControlId, out var controlId))
				{
					if (voltageModeControls.Contains(controlId))
					{
						if (proposedValue.Value.Equals(0m))
						{
							var matchingControl = tuningControls.FirstOrDefault(tc => tc.Id == controlId.ToString());
							if (matchingControl != null)
							{
								if (matchingControl.IsUndervoltProtected && matchingControl.ActiveValue.Value.Equals(1m))
								{
									returnValue = true;
									if (removeItem)
									{
										itemsToRemove.Add(tuningItem);
									}
								}
							}
						}
					}
				}
			}
			// Matches are collected first and removed after the loop, so the list isn't changed
			// while it is being enumerated.
			if (removeItem && returnValue)
			{
				foreach (var itemToRemove in itemsToRemove)
					profile.ProposedValues.Remove(itemToRemove);
			}
			return returnValue;
		}

		/// <summary>
		/// Compares each model control named in the default profile against that control's own
		/// DefaultValue, not against the profile's values. Controls absent from the model are
		/// skipped, and an empty default profile counts as active. The first qualifying difference
		/// ends the scan.
		/// </summary>
		public bool IsDefaultProfileActive(bool ignoreCoreRatios)
		{
			var defaultProfileIsActive = true;

			//Many Core Profiles apply core ratios that are different from core ratio settings.
			//This filter allows us to accept default status if the only non-default values are core ratios
			var coreRatioControlIds = ControlIdHelper.ProcessorCoreRatioLimit.Concat(ControlIdHelper.EfficientCoreRatioLimits).Concat(ControlIdHelper.CoreMaxTurboRatio).Concat(ControlIdHelper.EfficientCoreMaxTurboRatio).ToList();

			var defaultProfile = IoC.Resolve<IProfileManager>().DefaultProfile;
			var tuningModelControls = GetAllControls();

			foreach (var control in defaultProfile.Controls)
			{
				// Memory point-timing controls never break default status. Core-ratio controls are
				// ignored only when ignoreCoreRatios is set.
				var tuningModelControl = tuningModelControls.FirstOrDefault(x => x.Id == control.Id);
				if (tuningModelControl != null && !tuningModelControl.ActiveValue.Value.Equals(tuningModelControl.DefaultValue.Value))
				{
					//Check if we are ignoring non-default core ratio values
					if (!ignoreCoreRatios || !coreRatioControlIds.Contains(Convert.ToUInt32(control.Id)))
					{
						// don't evaluate rt memory controls
						if (!ControlIdHelper.IsMemoryPointTimingControl(Convert.ToUInt32(control.Id)))
						{
							defaultProfileIsActive = false;
							break;
						}
					}
				}
			}

			return defaultProfileIsActive;
		}

		/// <summary>
		/// Proposes the default profile through the profile manager, then applies it without a
		/// restart. ApplyChanges returns true on every path, so the result is false only when the
		/// proposal was canceled.
		/// </summary>
		public bool LoadDefaultProfile()
		{
			var result = false;
			var profileManager = IoC.Resolve<IProfileManager>();
			var isRequestCanceled = false;

			profileManager.ProposeProfile(profileManager.DefaultProfile.ProfileId, out isRequestCanceled);
			if (!isRequestCanceled)
			{
				if (ApplyChanges(false, false))
				{
					result = true;
				}
			}

			return result;
		}

		public void DiscardChanges()
		{
			Logging.LogInfo("Discard Changes called");

			XtuTuningChangeList proposedProfile;
			// The model returns the proposal left after discarding. Feeding it through
			// UpdateProposedProfile drops every entry whose proposed value equals the active one.
			this.perfTuneModel.DiscardChanges(out proposedProfile);
			this.UpdateProposedProfile(proposedProfile);

			// Anything still pending at this point is logged id by id and then cleared directly.
			if (this.proposedChanges.Count() > 0)
			{
				Logging.LogError("After Discard all proposed changes still exist");
				foreach (var change in this.proposedChanges)
				{
					Logging.LogError("Leftover proposed change id: " + change.Key + " Value: " + change.Value);
				}

				this.proposedChanges.Clear();
			}
		}

		public bool HasCoreRatioChanged()
		{
			// Parses every pending id as a number and checks it against the core-ratio ids.
			return this.proposedChanges.Values.Select(tc => uint.Parse(tc.Id)).Any(id => ControlIdHelper.IsCoreRatioControl(id));
		}

		/// <summary>
		/// Without isAdaptive, returns true for any pending voltage-mode change as long as at least
		/// one of those controls is undervolt-protected. With isAdaptive, it also requires one of
		/// them to move from an active 1 to a proposed 0.
		/// </summary>
		public bool HasUvpVoltageModeChanged(bool isAdaptive = false)
		{
			var voltageModeProposedChanges = this.proposedChanges.Values.Where(tc => ControlIdHelper.VoltageModeControls.Contains(uint.Parse(tc.Id))).ToList();

			// The undervolt test is over the whole group, not per control. For example, with two
			// pending mode changes where only one is protected, the group passes this check even
			// if the change from 1 to 0 is on the unprotected control.
			if (voltageModeProposedChanges.Count > 0 && !voltageModeProposedChanges.Any(vmc => vmc.IsUndervoltProtected))
			{
				return false;// No changes to voltage mode control if the IsUVP property on all voltage mode controls is false.
			}

			if (isAdaptive && voltageModeProposedChanges.Count > 0)
			{
				// Get the proposed values of all voltage mode controls to define exactly what the nature of the User's proposal is
				List<TuningControl> proposedVoltageModes = voltageModeProposedChanges.Where(tc => tc.ProposedValue.Value.Equals(0m)).ToList();
				if (proposedVoltageModes.Count > 0)
				{
					foreach (var control in proposedVoltageModes)
					{
						// Return true here only if the TuningControl was Adaptive when the user proposed its being changed to Static
						if (control.ActiveValue.Value.Equals(1m))
						{
							return true;
						}
					}
				}
				return false;
			}
			return (voltageModeProposedChanges.Count > 0);
		}

		public bool ApplyChanges(bool isRestartRequired, bool forceRestart)
		{
			Logging.LogInfo("Apply changes called, restart required is: " + isRestartRequired + ", Force restart is: " + forceRestart);

			// A profile name still held from a successful profile proposal turns this apply into a
			// ProfileApply tagged with that name; otherwise it is a Volatile apply.
			if(string.IsNullOrEmpty(_proposedProfileName))
				_operationNotifier.StartOperation(TuningOperation.Volatile);
			else
				_operationNotifier.StartOperation(TuningOperation.ProfileApply, _proposedProfileName);
			bool success = true;
			try
			{
				// Snapshot taken before applying, so UpdateTelemetry can count the controls whose
				// active value changed.
				XtuTuningChangeList beforeApplyProfile = perfTuneModel.GetActiveProfile();
				if (!isRestartRequired && !forceRestart)
				{
					// Only an apply with no reboot tells the restart manager not to start on the
					// next boot. Reboot later sets it to true.
					restartManager.StartOnReboot(false);
				}

				var result = perfTuneModel.Apply(forceRestart);
				if (!result)
				{
					Logging.LogError("Perf tune apply failed");
					_errorReporter.ReportError(new TuningError()
					{
						Operation = _operationNotifier.ActiveOperation,
						ProfileName = _proposedProfileName,
						Result = result,
						Timestamp = DateTime.Now
					});
					success = false;
				}

				// Telemetry is gathered whatever the apply result; a failed apply is reported to
				// the error reporter but doesn't stop this step.
				XtuTuningChangeList afterApplyProfile = perfTuneModel.GetActiveProfile();
				Logging.LogInfo("Before calling Update telemetry");
				this.UpdateTelemetry(beforeApplyProfile, afterApplyProfile);
				Logging.LogInfo("After calling Update telemetry");
			}
			finally
			{
				_operationNotifier.FinishOperation(success);
			}

			// Runs after FinishOperation and regardless of the apply result, whenever a restart
			// was requested or forced.
			if (isRestartRequired || forceRestart)
			{
                //The call to reboot will take time so we need to stop telemetry from running until then.                       
                var telemetry = IoC.Resolve<ITelemetryManager>();
				// The reboot event is recorded before telemetry is shut down, so it is sent before
				// the reboot begins.
				telemetry.RecordEvent(RebootRequiredTeleEventName);
                telemetry.DeInitialize();
                Logging.LogError("Starting reboot procedure");
				Reboot();
			}

			return true;
		}

		/// <summary>
		/// For each proposed item that has a cached control, this copies the enabled flag, the
		/// reboot flag and the proposed value onto the cached control and notifies it. It then
		/// merges changed controls into proposedChanges and drops any that are back at their active
		/// value. Finally it derives the reboot flags: they start from the list's own
		/// RebootRequired and are raised by any pending control that requires or allows a reboot.
		/// </summary>
		public void UpdateProposedProfile(XtuTuningChangeList proposedProfile)
		{
			var startTime = DateTime.Now;

			var controls = this.perfTuneModel.GetAllControls();
			var cachedProposedPairs = PairProposedValueToCachedTuningControl(proposedProfile, controls);
			var toAddInProposal = new List<TuningControl>();

			foreach (var pair in cachedProposedPairs)
			{
				var isChanged = false;
				if (pair.CachedControl.IsEnabled != pair.Proposed.IsEnabled)
				{
					// While the VF controls are disabled, their enabled flag is left as
					// DisableVFCurveControls set it, even if the model reports otherwise.
					if (!areVFControlsDisabled || !vfCurveControlsEnabledDict.Keys.Contains(pair.CachedControl.Id))
					{
						isChanged = true;
						pair.CachedControl.IsEnabled = pair.Proposed.IsEnabled;
						Log.LogInformation($"UPP: {pair.CachedControl.Id}.Enabled <- {pair.Proposed.IsEnabled}");
					}
				}

				if (pair.CachedControl.IsRebootRequired != pair.Proposed.IsRebootRequired)
				{
					isChanged = true;
					pair.CachedControl.IsRebootRequired = pair.Proposed.IsRebootRequired;
					Log.LogInformation($"UPP: {pair.CachedControl.Id}.IsRebootRequired <- {pair.Proposed.IsRebootRequired}");
				}

				// this refreshes Proposed TuningValue in certain situations. specifically, when we switch from DEFAULT to ADAPTIVE/STATIC, or whenever we propose a Range-Commanded TuningControl.
				// if the given Tuning Control has a discrete number of pre-defined possible values, do not touch the Proposed Value of the cached control.
				if (pair.CachedControl.ProposedValue != pair.Proposed.ProposedValue)
				{
					// A proposed value missing from a cached list that isn't empty is added to
					// that list only when the default snapshot offers it. The list is re-sorted
					// either way and the proposal is applied anyway, so the proposed value can sit
					// outside the offered values.
					if (!pair.CachedControl.PossibleValues.Contains(pair.Proposed.ProposedValue) && pair.CachedControl.PossibleValues.Count > 0)
					{
						var tuneControl = defaultTuningControls.FirstOrDefault(x => x.Id == pair.Proposed.ControlId);
						if (tuneControl != null && tuneControl.PossibleValues.Contains(pair.Proposed.ProposedValue))
						{
							pair.CachedControl.PossibleValues.Add(pair.Proposed.ProposedValue);
							Log.LogInformation($"UPP: {pair.CachedControl.Id} does not support{pair.Proposed.ProposedValue}, adding it to supported values.");
						}
						// Assigns a newly sorted list rather than sorting in place.
						pair.CachedControl.PossibleValues = pair.CachedControl.PossibleValues.OrderBy(x => x.Value).ToList();
						toAddInProposal.Add(pair.CachedControl);
						pair.CachedControl.ProposedValue = pair.Proposed.ProposedValue;
						isChanged = true;
					}
					else
					{
						toAddInProposal.Add(pair.CachedControl);
						pair.CachedControl.ProposedValue = pair.Proposed.ProposedValue;
						Log.LogInformation($"UPP: {pair.CachedControl.Id}.ProposedValue <- {pair.Proposed.ProposedValue}");
						isChanged = true;
					}
				}

				if (isChanged)
				{
					pair.CachedControl.NotifyValuesUpdated();
				}
			}
			// Indexer assignment replaces an existing entry for the same id instead of failing on
			// a duplicate key.
			toAddInProposal.ForEach(p => this.proposedChanges[p.Id] = p);

			if (proposedChanges.Count > 0)
			{
				// Checks every model control, not just this call's pairs, so an earlier proposal
				// that now matches the active value is also removed and its control notified.
				var controlsWithProposal_NowRevertedToActive = controls.Where(c => c.ProposedValue == c.ActiveValue);
				foreach (var aTuningControl in controlsWithProposal_NowRevertedToActive)
				{
					if (this.proposedChanges.ContainsKey(aTuningControl.Id))
					{
						Log.LogInformation("UPP: " + aTuningControl.Id + " is removed from proposal list because proposed == active.");
						this.proposedChanges.Remove(aTuningControl.Id);
						aTuningControl.NotifyValuesUpdated();
					}
				}
			}

			bool forceRebootAllowed = false;
			bool rebootRequired = proposedProfile.RebootRequired;

			if (proposedChanges.Any()) Logging.LogInfo("-------- START PROPOSED CHANGES -------------");
			foreach (var changeKey in this.proposedChanges.Keys)
			{
				var control = this.proposedChanges[changeKey];
				if (control.AllowForceReboot)
				{
					forceRebootAllowed = true;
				}

				if (control.IsRebootRequired)
				{
					rebootRequired = true;
				}
			}

			// With nothing pending, both flags are forced off, even if the proposed list itself
			// asked for a reboot.
			if (proposedChanges.Count == 0)
			{
				rebootRequired = false;
				forceRebootAllowed = false;
			}

			this.UpdateStates(rebootRequired, forceRebootAllowed);
			var elapsedTime = DateTime.Now - startTime;
			Logging.LogInfo($"Time to UpdateProposedProfile: {elapsedTime.TotalMilliseconds}ms.");
		}

		/// <summary>
		/// Merge-style walk over both lists. It sorts the proposed items in place, which changes
		/// the caller's list, and it assumes allControls follows the same order by id, because the
		/// index never moves back. With controls [A, B, C] and proposals [B, C], B matches at index
		/// 1 and C at index 2. A proposal with no matching control leaves the index on the last
		/// control, so later proposals can only match that one.
		/// </summary>
		private static List<CachedProposedPair> PairProposedValueToCachedTuningControl(XtuTuningChangeList proposedProfile, List<TuningControl> allControls)
		{
			var controlsIndex = 0;
			var possibleMatchesCount = allControls.Count - 1;

			var pairs = new List<CachedProposedPair>();

			var intersectingControls = proposedProfile.ProposedValues;
			intersectingControls.Sort();

			foreach (var proposed in intersectingControls)
			{
				while (allControls[controlsIndex].Id != proposed.ControlId && controlsIndex < possibleMatchesCount)
				{
					controlsIndex++;
				}

				if (allControls[controlsIndex].Id == proposed.ControlId)
				{
					pairs.Add(new CachedProposedPair()
					{
						CachedControl = allControls[controlsIndex],
						Proposed = proposed
					});
				}
			}

			return pairs;
		}

		/// <summary>
		/// One proposed item paired with the cached control of the same id.
		/// </summary>
		private struct CachedProposedPair
		{
			public TuningControl CachedControl { get; set; }
			public TuningItem Proposed { get; set; }
		}

		/// <summary>
		/// Builds tuningControls from the model's controls. Some ids are skipped outright, and
		/// controls rejected by InitializeControl are dropped. The compound controls are appended,
		/// then the step-size lists are generated and the filtering applied, and on client
		/// platforms the VF-curve bookkeeping runs.
		/// </summary>
		private void InitializeAllControls()
		{
			var allControls = this.perfTuneModel.GetAllControls();
			Contract.Assert(allControls != null, "allControls must not be null");

			tuningControls = new List<TuningControl>();

			foreach (TuningControl curControl in allControls)
			{
				// The control with id 0x32 is skipped only when its active value is 0.
				if (curControl.Id == 0x32.ToString(CultureInfo.InvariantCulture)
					&& curControl.ActiveValue.Value.Equals(0m))
				{
					//if TDP PL2 Tuning is not supported due to FUSE settings (IsEnabled is 0 and possible values are 0-1 [from BITS])
					Logging.LogInfo("Skipping initialization of TDP Package lock since it is unlocked and we don't render it in that case");
					continue;
				}
				// These three ids are always left out of tuningControls.
				if (curControl.Id == ControlIdHelper.CoreVoltageOffset.ToString() //Core Voltage control is controlled by control 0x22 which has 0 possible values
					|| curControl.Id == 0x02.ToString()
					|| curControl.Id == 0x58.ToString())
				{
					Log.LogInformation($"Skipping init of core voltage packages - [{curControl.Id}]");
					continue;
				}

				TuningControl control = InitializeControl(curControl);
				if (control != null)
				{
					tuningControls.Add(control);
				}
				else
				{
					Log.LogWarning("Could not initialized control [" + curControl.Id + "]");
				}
			}

			//Add the special ones if they don't already exist.
			SetupTurbo(tuningControls);

			// Build Memory Timing Compound Control
			SetupMemoryTimings(tuningControls);

			//Build Drive Controls
			SetupDriveControls(tuningControls);

			// Build Real Time Memory Controls
			SetupRealTimeMemoryControls(tuningControls);

			// Must come before SetUpUserStepValue, because the step-size getters only accept
			// values from the lists built here.
			GenerateValidStepSize();
			SetUpUserStepValue(tuningControls);

			//This is for UWT30i core ratio Settings in VF curve
			if (uiPlatformDetect.IsClient)
			{
				var coreRatioVf = tuningControls.Where(p => p.PrimaryCategory == "VFPointVoltageOffset" && p.SubCategory1 == "Ratio");
				var singleCoreRatio = tuningControls.FirstOrDefault(p => p.Id == 0x58.ToString()); // Single core ratio control being disabled.
				var p1EffectiveFreqRatio = tuningControls.FirstOrDefault(p => p.Id == 0x02.ToString());
				var coreLevelRatios = tuningControls.FirstOrDefault(p => p.Id == ControlIdHelper.CoreVoltageOffset.ToString());

				var coreVoltageOffsetIdBase = BravaRex.Common.ControlIdHelper.CoreVFPointVoltageOffset[0];
				var cacheVoltageOffsetIdBase = BravaRex.Common.ControlIdHelper.CacheVFPointVoltageOffset[0];
				uint offset = 0;

				// Runs only when more than one VF ratio control exists and all three related
				// controls were found in tuningControls.
				if (coreRatioVf != null && coreRatioVf.Count() > 1 && singleCoreRatio != null && p1EffectiveFreqRatio != null && coreLevelRatios != null)
				{
					foreach (var coreTuningControl in coreRatioVf)
					{
						// The nth ratio control is paired with the core and cache offset controls
						// whose ids are the respective base ids plus n.
						var coreVoltageOffsetTuningControl = tuningControls.FirstOrDefault(p => p.Id == (coreVoltageOffsetIdBase + offset).ToString());
						var decimalSeparator = Convert.ToChar(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
						// Takes the display text before the first current-culture decimal
						// separator. For example, "45.00" gives "45", and the offset names gain "
						// (at 45 x)".
						var currentRatiovalue = coreTuningControl.ActiveValue.Display.Substring(0, coreTuningControl.ActiveValue.Display.IndexOf(decimalSeparator));
						coreVoltageOffsetTuningControl.Name = coreVoltageOffsetTuningControl.Name + " (at " + currentRatiovalue + " x)";
						var cacheVoltageOffsetTuningControl = tuningControls.FirstOrDefault(p => p.Id == (cacheVoltageOffsetIdBase + offset).ToString());
						cacheVoltageOffsetTuningControl.Name = cacheVoltageOffsetTuningControl.Name + " (at " + currentRatiovalue + " x)";

						offset++;

						//Adding the vf curve controls to the dictionary, to be able to enable them back when they are disabled
						vfCurveControlsEnabledDict.Add(coreVoltageOffsetTuningControl.Id, coreVoltageOffsetTuningControl.IsEnabled);
						vfCurveControlsEnabledDict.Add(cacheVoltageOffsetTuningControl.Id, cacheVoltageOffsetTuningControl.IsEnabled);
					}

					vfCurveControlsEnabledDict.Add(0x58.ToString(), singleCoreRatio.IsEnabled);
					vfCurveControlsEnabledDict.Add(0x02.ToString(), p1EffectiveFreqRatio.IsEnabled);
					vfCurveControlsEnabledDict.Add(ControlIdHelper.CoreVoltageOffset.ToString(), coreLevelRatios.IsEnabled);
				}
			}

			Log.LogInformation("Initialized ManualTuningManager controls:");

			foreach (var control in tuningControls)
			{
				Log.LogInformation("  " + control.Id + " " + control.Name);
			}
		}

		private void OnProposeStateChanged(XtuTuningChangeList newprofilechangelist)
		{
			this.UpdateProposedProfile(newprofilechangelist);
		}

		/// <summary>
		/// Uses the active profile as the proposal, so after an apply each cached proposed value is
		/// reset to the active one and the matching entries leave proposedChanges. Exceptions are
		/// logged rather than thrown back into the model's event.
		/// </summary>
		private void ReactToApply()
		{
			try
			{
				XtuTuningChangeList profile = this.perfTuneModel.GetActiveProfile();
				this.UpdateProposedProfile(profile);
			}
			catch (Exception ex)
			{
				Log.LogError("Exception in ReactToApply " + ex.Message);
			}
		}

		private void Reboot()
		{
			Logging.LogInfo("Reboot called");
			// Restart-on-boot is set before the model reboots the machine. Application shutdown
			// runs last and only when a WPF application exists.
			restartManager.StartOnReboot(true);
			perfTuneModel.Reboot();
			if (Application.Current != null)
			{
				// PerfTune Shutdown from other thread
				Application.Current.Shutdown();
			}
		}

		/// <summary>
		/// Adds one memory-timing grid control when any Memory.Timings control exists, taking its
		/// position from any saved control state. It appends to tuningControls, which is the list
		/// passed in by InitializeAllControls.
		/// </summary>
		private void SetupMemoryTimings(List<TuningControl> controls)
		{
			var potentialMatches = controls.Where(p => p.PrimaryCategory == "Memory" && p.SubCategory1 == "Timings");

			if (potentialMatches.Count() == 0)
			{
				Logging.Trace("Skipping memory timing init since there are no memory controls");
				return;
			}

			var combinedMemoryControl = new TuningControl();
			combinedMemoryControl.IsCompoundControl = true;
			combinedMemoryControl.ControlType = ControlType.xtcMemoryCompoundCtrl;
			combinedMemoryControl.IsRebootRequired = true;
			combinedMemoryControl.Category = "Memory";
			combinedMemoryControl.PrimaryCategory = "Memory";
			combinedMemoryControl.IsSettable = true;
			combinedMemoryControl.Name = "MEMORY TIMING GRID";
			combinedMemoryControl.Id = "MemoryTimingCompoundControl";

			var state = controlSettings.GetState(combinedMemoryControl.Id);
			if (state != null)
			{
				combinedMemoryControl.TuningOrder = state.SortOrder;
			}

			tuningControls.Add(combinedMemoryControl);
		}

		/// <summary>
		/// Same pattern as SetupMemoryTimings, for the RealTimeMemory.Timings controls.
		/// </summary>
		private void SetupRealTimeMemoryControls(List<TuningControl> controls)
		{
			var potentialMatches = controls.Where(p => p.PrimaryCategory == "RealTimeMemory" && p.SubCategory1 == "Timings");

			if (potentialMatches.Count() == 0)
			{
				Logging.Trace("Skipping realTimeMemoryControls init since there are no realTimeMemoryControls controls");
				return;
			}

			var combinedRealTimeMemoryControls = new TuningControl();
			combinedRealTimeMemoryControls.IsCompoundControl = true;
			combinedRealTimeMemoryControls.ControlType = ControlType.xtcRealTimeMemoryTimingsMultipleTableCtrl;
			combinedRealTimeMemoryControls.IsRebootRequired = true;
			combinedRealTimeMemoryControls.Category = "RealTimeMemory";
			combinedRealTimeMemoryControls.PrimaryCategory = "RealTimeMemory";
			combinedRealTimeMemoryControls.IsSettable = true;
			combinedRealTimeMemoryControls.Name = "REAL TIME MEMORY CONTROLS GRID";
			combinedRealTimeMemoryControls.Id = "RealTimeMemoryCompoundControl";

			var state = controlSettings.GetState(combinedRealTimeMemoryControls.Id);
			if (state != null)
			{
				combinedRealTimeMemoryControls.TuningOrder = state.SortOrder;
			}

			tuningControls.Add(combinedRealTimeMemoryControls);
		}

		/// <summary>
		/// Adds one drive grid control per drive that has SSD controls, and gives each of those
		/// controls a display-name override prefixed with the drive's serial number.
		/// </summary>
		private void SetupDriveControls(List<TuningControl> controls)
		{
			var potentialMatches = controls.Where(p => p.PrimaryCategory == "SSD");

			if (potentialMatches.Count() == 0)
			{
				Logging.Trace("Skipping drive init since there are no drive controls");
				return;
			}

			foreach (var drive in Drives)
			{
				// A drive's controls are the SSD ids with some bit of 0x0F000000 set that equal
				// the drive's ControlCode once those bits are cleared. For example, 0x01000005
				// belongs to the drive whose ControlCode is 5.
				var matches = potentialMatches
					.Where(p => (Convert.ToUInt32(p.Id) & 0x0F000000u) != 0)
					.Where(p => (Convert.ToUInt32(p.Id) & 0xF0FFFFFFu) == drive.ControlCode)
					.ToList();

				if (matches.Count() > 0)
				{
					Logging.LogInfo("Controls found for {0}, adding drive composite control " + drive.DriveModel);

					var combinedDriveControl = new TuningControl();
					combinedDriveControl.IsCompoundControl = true;
					combinedDriveControl.ControlType = ControlType.xtcIOModeGridControl;
					combinedDriveControl.IsRebootRequired = false;
					combinedDriveControl.Category = "SSD";
					combinedDriveControl.PrimaryCategory = "SSD";
					combinedDriveControl.IsSettable = false;
					combinedDriveControl.Name = drive.SerialNum;
					// The grid's id is ControlCode plus 0x0F000000, written as a decimal string.
					combinedDriveControl.Id = (0x0F000000u + drive.ControlCode).ToString();
					tuningControls.Add(combinedDriveControl);
				}

				foreach (var control in matches)
				{
					var cs = new ControlState();
					cs.Id = control.Id;
					cs.OverrideDapName = drive.SerialNum + " : " + control.Name;
					controlSettings.CreateState(cs);
				}
			}
		}

		/// <summary>
		/// Adds a compound control for each descriptor whose EnabledControlId appears among the
		/// given controls, using the saved sort order when one exists. The XMP entry takes the id
		/// of the first control that InitializeControl moved into the XMP category, and it stays
		/// empty when there is none.
		/// </summary>
		private void SetupTurbo(List<TuningControl> inputTuningControls)
		{
			Contract.Assert(inputTuningControls != null, "inputTuningControls must not be null");

			string xmpControlID = String.Empty;
			var pctc = inputTuningControls.FirstOrDefault(tc => tc.PrimaryCategory == "XMP");
			if (pctc != null)
			{
				xmpControlID = pctc.Id;
			}

			var turboControls = new List<SpecialControl>
			{
				new SpecialControl
				{
					EnabledControlId = ControlIdHelper.ProcessorCoreRatioLimit[0].ToString(),
					ControlType = ControlType.xtcPerCoreMaxTurboRatioLimit,
					Category = "Performance Core",
					Id = "PCorePerCoreTuning"
				},
				new SpecialControl
				{
					EnabledControlId = ControlIdHelper.EfficientCoreRatioLimits[0].ToString(),
					ControlType = ControlType.xtcPerCoreMaxTurboRatioLimit,
					Category = "Efficient Core",
					Id = "ECorePerCoreTuning"
				},
				new SpecialControl
				{
					EnabledControlId = ControlIdHelper.CoreMaxTurboRatio[0].ToString(),
					ControlType = ControlType.xtcCoreVMaxTurboRatioLimit,
					Category = "Performance Core",
					Id = "PCoreActiveTuning"
				},
				 new SpecialControl
				{
					EnabledControlId = ControlIdHelper.EfficientCoreMaxTurboRatio[0].ToString(),
					ControlType = ControlType.xtcCoreVMaxTurboRatioLimit,
					Category = "Efficient Core",
					Id = "ECoreActiveTuning"
				},
				new SpecialControl
				{
					EnabledControlId = xmpControlID,
					ControlType = ControlType.xtcMemoryMrcCtrl,
					Category = "XMP",
					Id = "XmpProfile"
				}
			};


			// A lazy query over the same list that the loop appends to. Each Contains therefore
			// also sees the compound controls added before it.
			var tuningControlIds = inputTuningControls.Select(x => x.Id);

			foreach (var control in turboControls)
			{
				// If the control is in the tuning model list, use that mapping
				if (tuningControlIds.Contains(control.EnabledControlId))
				{
					TuningControl topControl = new TuningControl();
					topControl.Id = control.Id;
					topControl.IsCompoundControl = true;
					topControl.ControlType = control.ControlType;
					topControl.Category = control.Category;
					topControl.PrimaryCategory = control.Category;
					topControl.IsSettable = true;
					topControl.Name = control.Id;

					var state = controlSettings.GetState(topControl.Id);
					if (state != null)
					{
						topControl.TuningOrder = state.SortOrder;
					}

					tuningControls.Add(topControl);
				}
			}
		}

		/// <summary>
		/// ApplyValid needs at least one settable pending control; compound and read-only entries
		/// alone don't enable Apply.
		/// </summary>
		private void UpdateStates(bool rebootRequired, bool forceRebootAllowed)
		{
			this.ApplyValid = false;
			foreach (var key in this.proposedChanges.Keys)
			{
				if (this.proposedChanges[key].IsSettable)
				{
					this.ApplyValid = true;
					break;
				}
			}

			if (!rebootRequired)
			{
				this.ForceRebootAllowed = forceRebootAllowed;
			}
			else
			{
				this.ForceRebootAllowed = false;
			}

			this.RebootRequired = rebootRequired;
			this.OnTuningStateChanged?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Prepares a single model control for display. It applies the saved order and name,
		/// defaults a zero order to 1000, records the session start value and splits the category.
		/// Controls of a few kinds are adjusted. It returns null for controls that should not be
		/// shown.
		/// </summary>
		private TuningControl InitializeControl(TuningControl control)
		{
			var state = controlSettings.GetState(control.Id);

			if (state != null)
			{
				if (state.SortOrder > 0)
				{
					control.TuningOrder = state.SortOrder;
					control.SortOrder = state.SortOrder;
				}

				if (!string.IsNullOrEmpty(state.OverrideDisplayName))
				{
					control.Name = state.OverrideDisplayName;
				}
			}

			if (control.TuningOrder == 0)
			{
				control.TuningOrder = 1000; // default unspecified controls to an order idx of 1000.
			}

			if (control.SortOrder == 0)
			{
				control.SortOrder = 1000; // default unspecified controls to an order idx of 1000.
			}

			control.SessionStartValue = control.ActiveValue;

			// not settable controls with a single fixed value can be rendered 
			// in malleable way. The control type defines the view that renders 
			// the control, we can set abnormal control types regardless of
			// available values and other control properties.
			if (control.PossibleValues.Count <= 1)
			{
				if (control.ControlType != ControlType.xtcOCLockBins
					&& control.ControlType != ControlType.xtcPlatformOcSupportedStatus)
				{
					Logging.LogError("FOUND CONTROL with 1 or fewer possible values: " + control.Id);
					control.IsSettable = false;
				}
			}

			if (control.Category == null)
			{
				control.Category = string.Empty;
			}

			// The dotted category fills up to four levels. For example, "Memory.Timings.Primary"
			// gives PrimaryCategory "Memory", SubCategory1 "Timings" and SubCategory2 "Primary".
			// Tokens beyond the fourth are ignored, and an empty category yields PrimaryCategory
			// "".
			string[] categoryTokens = control.Category.Split(new char[] { '.' });
			for (int i = 0; i < categoryTokens.Length; i++)
			{
				switch (i)
				{
					case 0:
						control.PrimaryCategory = categoryTokens[0];
						break;
					case 1:
						control.SubCategory1 = categoryTokens[1];
						break;
					case 2:
						control.SubCategory2 = categoryTokens[2];
						break;
					case 3:
						control.SubCategory3 = categoryTokens[3];
						break;
					default:
						break;
				}
			}

			if (control.PrimaryCategory == "Memory" && control.SubCategory1 == "XMP")
			{
				control.PrimaryCategory = "XMP";

				// Note: For these 3-point controls only Id 0x28 is known
				// to permit configurability of XMP Profiles on the DAP. 
				control.IsDisplayedInDap = control.IsSettable;

				// job here: convert OC Mailbox driven control to On-Demand Knob 
				// driven If ControlType is xtcMemoryMrcCtrl then it uses OC Mailbox, 
				// we want the ControlType to show in following dap for Profile selection
				control.ControlType = ControlType.xtcMemoryMrcProfileCtrl;
			}

			// An unsettable control that asks to be shown disabled is kept as a locked part
			// instead of being dropped below.
			if (!control.IsSettable && control.ControlType != ControlType.xtcOCLockBins)
			{
				if (control.ShowDisabled)
				{
					control.IsLockedPart = true;
					Logging.LogInfo("LOCKED PART DETECTED: " + control.Id);
				}
			}

			// Unsettable controls are dropped unless they are locked parts, of the bin-limit type,
			// have id 0x56, or belong to XMP.
			if (!control.IsSettable &&
				!control.IsLockedPart &&
				control.ControlType != ControlType.xtcTdpMaxProcessorBinLimitsControl &&
				control.Id != 0x56.ToString() && //Control to free max PL1 tuning, no way to identify lockable except name and controlId, in which case fuse control is then under 0 to 100, which means user can lower it down.
				(control.PrimaryCategory != "XMP"))
			{   //if TDP PL1 Tuning (0x27) is not supported due to FUSE settings (IsSettable is false and controlType is not special - to free max PL1)
				return null;
			}
			//Removing the cache VF point voltage offset controls from the UI, for all platforms
			if (ControlIdHelper.CacheVFPointVoltageOffset.Any(x => x.ToString().Equals(control.Id)))
			{
				control.Hidden = true;
				control.IsDisplayedInDap = false;
			}

			return control;
		}

		/// <summary>
		/// Applies the stored step sizes to every control whose id parses as a number, and sets the
		/// availability flags for settable, enabled controls. Compound controls with text ids are
		/// skipped. The two base-clock ids are handled first and then still go through the units
		/// switch.
		/// </summary>
		private void SetUpUserStepValue(List<TuningControl> inputTuningControlList)
		{
			foreach (var control in inputTuningControlList)
			{
				uint tuningControlId;
				if (uint.TryParse(control.Id, out tuningControlId))
				{
					if (control.Id == 1u.ToString() || control.Id == 32005u.ToString())
					{
						// At the default base-clock step nothing is filtered; the full default
						// value list is rebuilt instead.
						if (BclkStepSize.Equals(defaultBclkStepSize))
						{
							// if step size is same as default stepsize then skip filtering
							SetControlPossibleValuesForDefaultStepSize(control);
						}
						else
						{
							FilterPossibleValues(control, BclkStepSize);
						}

						if (control.IsSettable && control.IsEnabled)
						{
							BclkControlAvailable = true;
						}
					}

					switch (control.Units)
					{
						case "W":
							FilterPossibleValues(control, PowerStepSize);
							if (control.IsSettable && control.IsEnabled)
							{
								PowerControlsAvailable = true;
							}
							break;
						case "V":
							FilterPossibleValues(control, VoltageStepSize);
							if (control.IsSettable && control.IsEnabled)
							{
								VoltageControlsAvailable = true;
							}
							break;
						case "mV":
							FilterPossibleValues(control, VoltageStepSize);
							break;
						case "A":
							FilterPossibleValues(control, CurrentStepSize);
							if (control.IsSettable && control.IsEnabled)
							{
								CurrentControlsAvailable = true;
							}
							break;
						case "Seconds":
							FilterPossibleValues(control, TimeDurationStepSize);
							if (control.IsSettable && control.IsEnabled)
							{
								TimeControlsAvailable = true;
							}
							break;
						default:
							break;
					};
				}
			}
		}

		/// <summary>
		/// Rebuilds the control's values from its default copy with trail length 3. A control
		/// without a default copy is left unchanged.
		/// </summary>
		private void SetControlPossibleValuesForDefaultStepSize(TuningControl control)
		{
			uint defaultStepSizeTrailLength = 3;
			//find default control
			var defaultControl = defaultTuningControls.FirstOrDefault(x => x.Id == control.Id);
			if (defaultControl != null)
			{
				// change the trail length and regenerate possible values list.
				control.PossibleValues = defaultControl.PossibleValues
					.Select(posValue => ProfileHelperMethods
						.CreateTuningValue(Convert.ToUInt32(defaultControl.Id), posValue.Value, defaultControl.Units,
							defaultControl.Enumeration,
							defaultControl.Ratio, defaultStepSizeTrailLength)).ToList();
			}
		}


		/// <summary>
		/// Rebuilds the control's possible values as a grid of stepValue/1000, aligned to the
		/// default values, snapped to hardware values by unit, with special and current values
		/// kept. For example, a power step of 125 gives a 0.125 W grid, and a voltage step of 5
		/// gives 0.005 V. Any exception is logged and leaves the control's values as they were.
		/// </summary>
		private void FilterPossibleValues(TuningControl control, decimal stepValue)
		{
			try
			{
				decimal multiplier = stepValue / 1000;

				TuningControl defaultControl = defaultTuningControls.FirstOrDefault(x => x.Id == control.Id);

				if (defaultControl != null)
				{
					// A leading decimal.MaxValue in the defaults is skipped when picking the first
					// value; time controls start from 0 instead.
					int firstIndex = defaultControl.PossibleValues[0].Value.Equals(decimal.MaxValue) ? 1 : 0;
					decimal firstFilterValue = (control.Units == "Seconds") ? 0 : defaultControl.PossibleValues[firstIndex].Value;
					// The upper bound is the last default value, in list order, that lies below
					// the disabled-value constant.
					decimal lastFilterValue = defaultControl.PossibleValues.Where(x => x.Value < (decimal)Constants.TuningControlDisabledValue).ToList().Last().Value;

					List<decimal> valuesList = new List<decimal>();

					decimal value = firstFilterValue;
					// Walks forward to the first default value on the step grid. With defaults
					// 3.125, 3.25 and so on and a 0.25 step, the walk starts at 3.25. If none is
					// aligned before the bound, the walk restarts from the first value.
					while (value < lastFilterValue && value % multiplier > 0)
					{
						firstIndex++;
						value = defaultControl.PossibleValues[firstIndex].Value;
					}

					if (value > lastFilterValue || value % multiplier > 0)
					{
						value = firstFilterValue;
					}

					while (value <= lastFilterValue)
					{
						// The grid's first value is left out for VF point controls.
						if (control.PrimaryCategory != "VFPointVoltageOffset" || value != firstFilterValue)       // Don't allow 0 for VF point controls
							valuesList.Add(value);
						value = value + multiplier;
					}

					if (control.Units == "Seconds")
					{
						valuesList.Add(defaultControl.PossibleValues[0].Value);   //-100 for Turbo Boost Time Window
					}

					if (control.PrimaryCategory != "VFPointVoltageOffset")
					{
						valuesList.Add(defaultControl.PossibleValues[defaultControl.PossibleValues.Count - 1].Value);
					}

					// Default, active, boot and proposed values of both copies are first taken out
					// of the grid. Those in range, or special, are added back after snapping, so
					// they survive whatever step is chosen.
					HashSet<decimal> valuesToBeRemovedSet = new HashSet<decimal>();
					valuesToBeRemovedSet.Add(defaultControl.DefaultValue.Value);
					valuesToBeRemovedSet.Add(defaultControl.ActiveValue.Value);
					valuesToBeRemovedSet.Add(defaultControl.BootValue.Value);
					valuesToBeRemovedSet.Add(defaultControl.ProposedValue.Value);
					valuesToBeRemovedSet.Add(control.DefaultValue.Value);
					valuesToBeRemovedSet.Add(control.ActiveValue.Value);
					valuesToBeRemovedSet.Add(control.BootValue.Value);
					valuesToBeRemovedSet.Add(control.ProposedValue.Value);

					foreach (var val in valuesToBeRemovedSet)
						valuesList.Remove(val);

					List<decimal> uniqueValuesList = valuesList.Distinct().ToList();
					List<decimal> sortedList = uniqueValuesList.OrderBy(x => x).ToList();
					List<decimal> defaultPossibleValuesList = defaultControl.PossibleValues.Select(x => x.Value).OrderBy(x => x).ToList();
					List<decimal> filteredChangeList = new List<decimal>();

					// For amps, volts and watts, the binary search complement points at the next
					// larger default, which fails the test. Only grid values that exactly match a
					// default value are kept.
					if (control.Units == "A" || control.Units == "V" || control.Units == "W")
					{
						foreach (decimal item in sortedList)
						{
							int idx = defaultPossibleValuesList.BinarySearch(item);
							decimal hardwareValue = (idx < 0) ? defaultPossibleValuesList[~idx] : defaultPossibleValuesList[idx];
							if (hardwareValue <= item)
							{
								filteredChangeList.Add(hardwareValue);
							}
						}
					}
					else if (control.Units == "Seconds")
					{
						foreach (decimal item in sortedList)
						{
							if (defaultPossibleValuesList.Contains(item))
							{
								filteredChangeList.Add(item);
							}
						}
					}
					else if (control.Units == "MHz")
					{
						filteredChangeList = ConformListValuesToValuesInSecondList(sortedList, defaultPossibleValuesList);
					}
					else if (control.Units == "mV")
					{
						filteredChangeList = ConformListValuesToValuesInSecondList(sortedList, defaultPossibleValuesList);
					}

					var distinctFilteredChangeList = filteredChangeList.Distinct().ToList();
					filteredChangeList = distinctFilteredChangeList;

					// Passed to CreateTuningValue: 0 for steps of 1000 or 2000 and for cycle
					// units, 1 for 500, 2 for 250 or 10, otherwise 3. Watt controls then always
					// use 3, and time controls 2.
					uint trailLength = 3;
					if (stepValue.Equals(1000m) || stepValue.Equals(2000m) ||
					    control.Units == "Cycles" || control.Units == "1024 Cycles")
					{
						trailLength = 0;
					}
					else if (stepValue.Equals(500m))
					{
						trailLength = 1;
					}
					else if(stepValue.Equals(250m) || stepValue.Equals(10m))
					{
						trailLength = 2;
					}
					else
					{
						trailLength = 3;
					}

					if (control.Units == "W")
					{
						trailLength = 3;
					}
					if (control.Units == "Seconds")
					{
						trailLength = 2;  // Seconds trail step size is 0.01
					}


					var filteredChangeTuningList = filteredChangeList.Select(posValue => ProfileHelperMethods
						.CreateTuningValue(Convert.ToUInt32(defaultControl.Id), posValue, defaultControl.Units,
							defaultControl.Enumeration,
							defaultControl.Ratio, trailLength)).ToList();


					List<decimal> defaultValuesToAdd = new List<decimal>();

					foreach (decimal item in valuesToBeRemovedSet)
					{
						// Kept-back values are added again only when they lie within the grid's
						// range or are one of the special values.
						if ((firstFilterValue <= item && item <= lastFilterValue) || IsSpecialValue(item))
						{
							defaultValuesToAdd.Add(item);
						}
					}

					var defaultValuesToAddTunning = defaultValuesToAdd.Distinct().Select(posValue => ProfileHelperMethods
						.CreateTuningValue(Convert.ToUInt32(defaultControl.Id), posValue, defaultControl.Units,
							defaultControl.Enumeration,
							defaultControl.Ratio, trailLength)).ToList();
					control.PossibleValues = filteredChangeTuningList.Concat(defaultValuesToAddTunning).Distinct().OrderBy(x => x.Value).ToList();
				}
			}
			catch (Exception ex)
			{
				Logging.LogError("FilterPossibleValues: Error while generating user step value" + ex);
				Logging.LogWarning("exception while generating step value for control" + control.Name);
			}
		}

		private bool IsSpecialValue(decimal value)
		{
			// The disabled, undefined and unlimited marker values.
			return value == (decimal)Constants.TuningControlDisabledValue || value == (decimal)Constants.TuningControlUndefinedValue || value == (decimal)Constants.TuningControlUnlimitedValue;
		}

		/// <summary>
		/// Snaps each ascending value down to the largest default value not above it. Values below
		/// every default map to the first default. With values [1.3, 1.45, 2.0] and defaults [1.0,
		/// 1.25, 1.5, 2.0], the result is [1.25, 1.25, 2.0]. The caller removes the duplicates
		/// afterwards.
		/// </summary>
		private static List<decimal> ConformListValuesToValuesInSecondList(List<decimal> sortedList, List<decimal> defalutList)
		{
			int i = 0;

			int sortedListCount = sortedList.Count();
			int defaultListCount = defalutList.Count();

			List<decimal> filterdValuesList = new List<decimal>();
			for (int j = 0; j < sortedListCount; j++)
			{
				decimal sortedValue = sortedList[j];

				while (i + 1 < defaultListCount && defalutList[i + 1] <= sortedValue)
				{
					i++;
				}
				decimal candidateValue = defalutList[i];

				filterdValuesList.Add(candidateValue);
			}

			return filterdValuesList;
		}

		/// <summary>
		/// Sets a fixed default and list of valid step sizes for each unit that at least one
		/// default control uses. A missing unit marks that group unavailable and leaves its list
		/// empty. Base clock is detected by control id 1, not by units.
		/// </summary>
		private void GenerateValidStepSize()
		{
			try
			{
				var defaultPowerControl = defaultTuningControls.FirstOrDefault(x => x.Units == "W");
				if (defaultPowerControl == null)
				{
					PowerControlsAvailable = false;
				}
				else
				{
					defaultPowerStepSize = 125;
					powerValidStepSizeList = new List<decimal>
					{
						125, // same as default stepsize
						250,
						500,
						1000,
						2000
					};
				}

				var defaultVoltageControl = defaultTuningControls.FirstOrDefault(x => x.Units == "V");
				if (defaultVoltageControl == null)
				{
					VoltageControlsAvailable = false;
				}
				else
				{
					defaultVoltageStepSize = 5;
					voltageValidStepSizeList = new List<decimal>
					{
						1,
						5, // same as default step size
						10
					};
				}

				var defaultCurrentControl = defaultTuningControls.FirstOrDefault(x => x.Units == "A");
				if (defaultCurrentControl == null)
				{
					CurrentControlsAvailable = false;
				}
				else
				{
					defaultCurrentStepSize = 250;
					currentValidStepSizeList = new List<decimal>
					{
							250, // same as default stepsize
							500,
							1000,
							2000
					};
				}

				var defaultTimeControl = defaultTuningControls.FirstOrDefault(x => x.Units == "Seconds");
				if (defaultTimeControl == null)
				{
					TimeControlsAvailable = false;
				}
				else
				{
					// A 1000 step gives FilterPossibleValues a one-second grid.
					defaultTimeStepSize = 1000;
					timeValidStepSizeList = new List<decimal>
					{
						250,
						500,
						1000 // same as default stepsize
					};
				}

				var defaultBclkControl = defaultTuningControls.FirstOrDefault(x => x.Id == 1u.ToString());
				if (defaultBclkControl == null)
				{
					BclkControlAvailable = false;
				}
				else
				{
					defaultBclkStepSize = 100;
					bclkValidStepSizeList = new List<decimal>()
					{
						100, // same as default stepsize
						500,
						1000
					};
				}

			}
			catch (Exception ex)
			{
				Logging.LogError("Exception while Generating Step Size" + ex);
			}
		}

		/// <summary>
		/// Builds the default snapshot, one copy per model control, from property values read
		/// before InitializeControl changes anything.
		/// </summary>
		private void CopyDefaultControls()
		{
			var controls = this.perfTuneModel.GetAllControls();

			foreach (var control in controls)
			{
				var defControl = new TuningControl();
				defControl.ActiveValue = control.ActiveValue;
				defControl.AllowForceReboot = control.AllowForceReboot;
				defControl.BootValue = control.BootValue;
				defControl.Category = control.Category;
				defControl.ControlType = control.ControlType;
				defControl.DefaultValue = control.DefaultValue;
				defControl.Description = control.Description;
				defControl.Enumeration = control.Enumeration;
				defControl.Error = control.Error;
				defControl.FormatString = control.FormatString;
				defControl.Hidden = control.Hidden;
				defControl.Id = control.Id;
				defControl.IsCompoundControl = control.IsCompoundControl;
				defControl.IsDisplayedInDap = control.IsDisplayedInDap;
				defControl.IsEnabled = control.IsEnabled;
				defControl.IsLockedPart = control.IsLockedPart;
				defControl.IsRebootRequired = control.IsRebootRequired;
				defControl.IsSettable = control.IsSettable;
				defControl.Name = control.Name;
				defControl.PossibleValues = control.PossibleValues;
				defControl.PrimaryCategory = control.PrimaryCategory;
				defControl.ProposedValue = control.ProposedValue;
				defControl.Ratio = control.Ratio;
				defControl.RelatedControls = control.RelatedControls;
				defControl.SessionStartValue = control.SessionStartValue;
				defControl.ShowDisabled = control.ShowDisabled;
				defControl.SortOrder = control.SortOrder;
				defControl.SubCategory1 = control.SubCategory1;
				defControl.SubCategory2 = control.SubCategory2;
				defControl.SubCategory3 = control.SubCategory3;
				defControl.TrailLength = control.TrailLength;
				defControl.TuningOrder = control.TuningOrder;
				defControl.Units = control.Units;

				this.defaultTuningControls.Add(defControl);
			}
		}

		/// <summary>
		/// Counts the controls whose active value differs after the apply and records one
		/// TuneControl event per distinct cleaned-up name, then a summary event with the count and
		/// the active view. Failures are logged so that telemetry never breaks an apply.
		/// </summary>
		private void UpdateTelemetry(XtuTuningChangeList activeProfileBeforeApply, XtuTuningChangeList activeProfile)
		{
			try
			{
				var telemetryMngr = IoC.Resolve<ITelemetryManager>();
				var tuningData = new List<KeyValuePair<string, string>>();

				var controlsChangedSet = new HashSet<string>();
				int changedControlsCount = 0;
				foreach (var values in activeProfileBeforeApply.ProposedValues)
				{
					var tunedControl = activeProfile.ProposedValues.FirstOrDefault(x =>
						x.ControlId == values.ControlId && !x.ProposedValue.Value.Equals(values.ProposedValue.Value));
					// An empty ControlId in the match is how controls with the same value before
					// and after are skipped.
					if (!string.IsNullOrEmpty(tunedControl.ControlId))
					{
						var tuningControl = tuningControls.FirstOrDefault(x => x.Id == tunedControl.ControlId);
						if (tuningControl != null)
						{
							// Digit groups standing alone at the start, middle or end of a name
							// are removed together with their adjoining space. For example, "Core
							// 3 Ratio" becomes "CoreRatio", so per-core controls share a single
							// event.
							controlsChangedSet.Add(Regex.Replace(tuningControl.Name, @"^\d+\s|\s\d+\s|\s\d+$(\s ★)?", ""));
							changedControlsCount++;
						}
					}
				}

				controlsChangedSet.ForEach(name => telemetryMngr.RecordEvent(TuneControlEventName, 1,
					new List<KeyValuePair<string,string>>
					{
						new KeyValuePair<string,string>("ControlName", name)
					}));

				tuningData.Add(new KeyValuePair<string, string>("#TuningCount", changedControlsCount.ToString()));
				tuningData.Add(new KeyValuePair<string, string>("TuningSource", IoC.Resolve<ViewModels.IPrimaryDisplayViewModel>().ActiveView));

				telemetryMngr.RecordEvent(TuningEventName, 1, tuningData);
			}
			catch (Exception ex)
			{
				Logging.LogError("Exception while updating Telemetry in ManualTuningManager\n" + ex);
			}
		}

		/// <summary>
		/// Disables every tracked VF control and sets the flag that stops UpdateProposedProfile
		/// from re-enabling them.
		/// </summary>
		public void DisableVFCurveControls()
		{
			areVFControlsDisabled = true;

			var vfControlsToDisable = tuningControls.Where(p => vfCurveControlsEnabledDict.Keys.Contains(p.Id));
			foreach (var vfControl in vfControlsToDisable)
			{
				vfControl.IsEnabled = false;
				vfControl.NotifyValuesUpdated();
			}
		}

		/// <summary>
		/// Restores each tracked control to the enabled state recorded at initialization, not to
		/// the model's current flag.
		/// </summary>
		public void EnableVFCurveControls()
		{
			areVFControlsDisabled = false;

			var vfControlsToEnable = tuningControls.Where(p => vfCurveControlsEnabledDict.Keys.Contains(p.Id));
			foreach (var vfControl in vfControlsToEnable)
			{
				vfControl.IsEnabled = vfCurveControlsEnabledDict[vfControl.Id];
				vfControl.NotifyValuesUpdated();
			}
		}

		public TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio)
		{
			return perfTuneModel.SetRatiosBeforeCharacterization(ratio, isFirstRatio);
		}

		public TuningResult RestoreRatiosAfterCharacterization()
		{
			return perfTuneModel.RestoreRatiosAfterCharacterization();
		}

		public void RefreshActiveValues()
		{
			perfTuneModel.RefreshActiveValues();
		}

		/// <summary>
		/// Describes one compound control for SetupTurbo: it is added only when a control with
		/// EnabledControlId exists.
		/// </summary>
		class SpecialControl
		{
			public string EnabledControlId;
			public ControlType ControlType;
			public string Category;
			public string Id;
		}
	}
}
