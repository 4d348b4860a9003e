/*
 * Drives a toggle that raises a set of power and current limit controls to overclocking maxima,
 * and can return them to values below those maxima or to their defaults. The constructor fetches
 * the controls by id from the novice tuning manager and reads proposed maxima, using 500 where a
 * proposal is missing. It wraps each enabled control with its maximum in a ControlWrapper, then
 * derives IsPowerUnlimited, the button's enabled state, and the tooltip and label text. Setting
 * IsPowerUnlimited proposes and applies a whole change list through the manual tuning manager.
 * Control update events, attached by RegisterEventListeners, recompute the same state, and
 * SetupControls rebuilds the wrapped list whenever the PL2-enable control settles.
 */
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.Core;
using Intel.Overclocking.SDK.Profile;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace PerfTune.ViewModels
{
    public class PowerCurrentControlViewModel : ViewModelBase<PowerCurrentControlViewModel>
    {
        /// <summary>
        /// Pairs a control with its target maximum. GetMaxValue and GetMinValue choose the value to
        /// apply when the optimization is turned on or off.
        /// </summary>
        public class ControlWrapper
        {
            public TuningControl Control { get; set; }
            public TuningValue MaxValue { get; set; }
            public TuningValue DefaultValue { get; set; }
            public bool HasValueBelowMax { get; set; }

            public ControlWrapper(TuningControl control, TuningValue maxValue)
            {
                Control = control;
                MaxValue = maxValue;
                DefaultValue = control.DefaultValue as TuningValue;
                // Fixed at construction from the default value; it does not follow later changes
                // to the active value.
                HasValueBelowMax = DefaultValue.Value < MaxValue.Value;
            }

            public TuningValue GetMinValue()
            {
                // Value used when turning the optimization off: the active value if it is already
                // below the maximum, otherwise the default. With max 125, an active value of 65
                // gives 65 and an active value of 125 gives the default.
                return Control.ActiveValue.Value < MaxValue.Value ? Control.ActiveValue as TuningValue : DefaultValue;
            }

            public TuningValue GetMaxValue()
            {
                // Value used when turning the optimization on: the larger of the maximum and the
                // active value, so a control already above the maximum is not lowered. With max
                // 125 and active 150 the result is 150.
                return MaxValue.Value > Control.ActiveValue.Value ? MaxValue : Control.ActiveValue as TuningValue;
            }
        }

        /// <summary>
        /// Data for the button tooltip. UpdatePowerLimitButton rebuilds Description from
        /// DescriptionBase each time and sets the Visible flags only for controls that are present
        /// and enabled.
        /// </summary>
        public class PowerLimitToolTipModel
        {
            public string Title { get; set; } = "Power and Current Limits";
            public string DescriptionBase { get; set; } = "Clicking this button will optimize the upper limit values on select processor power/current limit controls, in order to minimize system throttling. Turning off this optimization will return these controls to system defaults. These controls include ";
            public string DisabledMessage { get; set; } = "Active and Default values for power and current settings are already at or above the optimized limits set by this tool.";
            public string Description { get; set; }
            public string PL1Name { get; set; }
            public string PL1Value { get; set; }
            public string PL2Name { get; set; }
            public string PL2Value { get; set; }
            public string IccMaxName { get; set; }
            public string IccMaxValue { get; set; }
            public string PCLName { get; set; }
            public string PCLMaxValue { get; set; }
            public Visibility PL1Visible { get; set; } = Visibility.Collapsed;
            public Visibility PL2Visible { get; set; } = Visibility.Collapsed;
            public Visibility IccMaxVisible { get; set; } = Visibility.Collapsed;
            public Visibility PCLMaxVisible { get; set; } = Visibility.Collapsed;

            public void Reset()
            {
                // Only visibility is cleared; names and values from an earlier pass stay in place
                // but are hidden.
                PL1Visible = PL2Visible = IccMaxVisible = PCLMaxVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// These ids are passed as strings to fetch controls from the novice manager and compared
        /// as numbers to match speed optimizer proposals.
        /// </summary>
        private const uint IccMaxControlId = 102;
        private const uint PackageCurrentLimitControlId = 84;
        private const uint PowerLimit1ControlId = 48;
        private const uint PowerLimit2ControlId = 47;
        private const uint PowerLimit2EnabledControlId = 49;

        private List<ControlWrapper> _controls;
        /// <summary>
        /// Resolved when the field is initialised, so these services must be registered before this
        /// view model is constructed.
        /// </summary>
        private IManualTuningManager _tuningManager = IoC.Resolve<IManualTuningManager>();
        private INoviceTuningManager _noviceTuningManager = IoC.Resolve<INoviceTuningManager>();
        private IOperationNotifier _operationNotifier = IoC.Resolve<IOperationNotifier>();
        private decimal _iccMaxValue;
        private decimal _packageCurrentMaxValue;
        private decimal _powerLimit1MaxValue;
        private decimal _powerLimit2MaxValue;
        private TuningValue _iccMaxTuningValue;
        private TuningValue _packageCurrentTuningValue;
        private TuningValue _powerLimit1MaxTuningValue;
        private TuningValue _powerLimit2MaxTuningValue;
        private TuningControl _iccMaxControl = null;
        private TuningControl _packageCurrentControl = null;
        private TuningControl _powerLimit1Control = null;
        private TuningControl _powerLimit2Control = null;
        private TuningControl _powerLimit2EnabledControl = null;
        private bool _isPL2Disabled = false;
        private bool _isPowerLimitButtonEnabled;
        /// <summary>
        /// Re-entrancy guard that is true while SetPowerCurrentUnlimited runs, so control updates
        /// caused by its own apply neither re-enter the setter nor set the modified flag.
        /// </summary>
        private bool _isSettingPowerUnlimited = false;
        private bool _isPowerUnlimited = false;
        private bool _isPowerLimitModified = false;

        /// <summary>
        /// Ctor
        /// </summary>
        public PowerCurrentControlViewModel()
        {
            // The command can always execute; DiscardPowerLimitChanges itself does nothing unless
            // a modification was detected.
            this.DiscardPowerLimitCommand = new ParameterlessCommand(() => DiscardPowerLimitChanges(), () => true);
            _iccMaxControl = _noviceTuningManager.GetNoviceControl(IccMaxControlId.ToString());
            _packageCurrentControl = _noviceTuningManager.GetNoviceControl(PackageCurrentLimitControlId.ToString());
            _powerLimit1Control = _noviceTuningManager.GetNoviceControl(PowerLimit1ControlId.ToString());
            _powerLimit2Control = _noviceTuningManager.GetNoviceControl(PowerLimit2ControlId.ToString());
            _powerLimit2EnabledControl = _noviceTuningManager.GetNoviceControl(PowerLimit2EnabledControlId.ToString());

            // Order matters: the wrappers take the max TuningValues built by SetupMaxPowerLimits,
            // and the toggle label reads IsPowerLimitButtonEnabled, so CheckIsPowerLimitEnabled
            // must run before UpdatePowerLimitButton.
            SetupMaxPowerLimits();
            SetupControls();

            // Assigns the field directly because the IsPowerUnlimited setter would apply changes.
            _isPowerUnlimited = CheckIsPowerCurrentUnlimited();
            NotifyPropertyChanged(nameof(IsPowerUnlimited));
            CheckIsPowerLimitEnabled();
            UpdatePowerLimitButton();
        }

        private void SetupControls()
        {
            _controls = new List<ControlWrapper>();
            // PL2 counts as disabled only when the enable control exists and its active value is
            // zero; without an enable control, PL2 stays eligible.
            _isPL2Disabled = _powerLimit2EnabledControl != null && _powerLimit2EnabledControl.ActiveValue.Value == decimal.Zero;

            // Only controls that are non-null and enabled are wrapped, in the order IccMax,
            // package current, PL1, PL2.
            if (_iccMaxControl != null && _iccMaxControl.IsEnabled)
                this._controls.Add(new ControlWrapper(_iccMaxControl, _iccMaxTuningValue));
            if (_packageCurrentControl != null && _packageCurrentControl.IsEnabled)
                this._controls.Add(new ControlWrapper(_packageCurrentControl, _packageCurrentTuningValue));
            if (_powerLimit1Control != null && _powerLimit1Control.IsEnabled)
                this._controls.Add(new ControlWrapper(_powerLimit1Control, _powerLimit1MaxTuningValue));
            if (!_isPL2Disabled)
            {
                if (_powerLimit2Control != null && _powerLimit2Control.IsEnabled)
                    this._controls.Add(new ControlWrapper(_powerLimit2Control, _powerLimit2MaxTuningValue));
            }
        }

        public void RegisterEventListeners()
        {
            if (HasPowerCurrentControls)
                _controls.ForEach((cw) => cw.Control.OnUpdateValues += OnPowerLimitsUpdated);
            if (_powerLimit2EnabledControl != null)
                _powerLimit2EnabledControl.OnUpdateValues += OnPL2EnabledUpdate;
            // Recomputes all derived state from the current control values at the moment of
            // subscribing.
            RefreshView();
        }

        public void UnregisterEventListeners()
        {
            // The same handlers are removed from the controls in the current list and from the
            // PL2-enable control.
            if (HasPowerCurrentControls)
                _controls.ForEach((cw) => cw.Control.OnUpdateValues -= OnPowerLimitsUpdated);
            if (_powerLimit2EnabledControl != null)
                _powerLimit2EnabledControl.OnUpdateValues -= OnPL2EnabledUpdate;
        }

        /// <summary>
        /// Finds the overclocking (max) values for the power and current controls
        /// </summary>
        private void SetupMaxPowerLimits()
        {
            if (this._noviceTuningManager.CheckSpeedOptimizerSupported())
            {
                var XtuTuningProposals = this._noviceTuningManager.GetSpeedOptimizerValues(IsoType.OverClocking);

                // A control without a matching proposal (Id 0) gets 500 as its maximum. For
                // example, if only PL1 has a proposal of 200, PL1's maximum is 200 and the others
                // are 500.
                var iccMaxProposal = XtuTuningProposals.FirstOrDefault(tuningProposal => tuningProposal.Id == IccMaxControlId);
                var packageCurrentProposal = XtuTuningProposals.FirstOrDefault(tuningProposal => tuningProposal.Id == PackageCurrentLimitControlId);
                var powerLimit1Proposal = XtuTuningProposals.FirstOrDefault(tuningProposal => tuningProposal.Id == PowerLimit1ControlId);
                var powerLimit2Proposal = XtuTuningProposals.FirstOrDefault(tuningProposal => tuningProposal.Id == PowerLimit2ControlId);

                _iccMaxValue = iccMaxProposal.Id == 0 ? new Decimal(500) : iccMaxProposal.Value;
                _packageCurrentMaxValue = packageCurrentProposal.Id == 0 ? new Decimal(500) : packageCurrentProposal.Value;
                _powerLimit1MaxValue = powerLimit1Proposal.Id == 0 ? new Decimal(500) : powerLimit1Proposal.Value;
                _powerLimit2MaxValue = powerLimit2Proposal.Id == 0 ? new Decimal(500) : powerLimit2Proposal.Value;
            }
            else
            {
                _iccMaxValue = new Decimal(500);
                _packageCurrentMaxValue = new Decimal(500);
                _powerLimit1MaxValue = new Decimal(500);
                _powerLimit2MaxValue = new Decimal(500);
            }

            _iccMaxTuningValue = new TuningValue()
            {
                Value = _iccMaxValue
            };
            _packageCurrentTuningValue = new TuningValue()
            {
                Value = _packageCurrentMaxValue
            };
            _powerLimit1MaxTuningValue = new TuningValue()
            {
                Value = _powerLimit1MaxValue
            };
            _powerLimit2MaxTuningValue = new TuningValue()
            {
                Value = _powerLimit2MaxValue
            };

            // Only the IccMax maximum is adjusted to the control's own value set: if the computed
            // value is not among its possible values, the last possible value is used instead.
            if (_iccMaxControl != null && !_iccMaxControl.PossibleValues.Contains(_iccMaxTuningValue))
            {
                _iccMaxTuningValue = _iccMaxControl.PossibleValues.Last() as TuningValue;
            }
        }


        public string ToggleLabel { get; private set; }

        public bool HasPowerCurrentControls
        {
            // False both before SetupControls has run and when no controls are enabled.
            get => _controls != null && _controls.Count() > 0;
        }

        /// <summary>
        /// Returns a snapshot array, so callers do not see later rebuilds of the list.
        /// </summary>
        public IEnumerable<TuningControl> Controls
        {
            get => _controls.Select(cw => cw.Control).ToArray();
        }

        public bool IsPowerLimitButtonEnabled
        {
            get => _isPowerLimitButtonEnabled;
            // Also notifies PowerLimitTooltip, because the tooltip binding depends on whether the
            // button is enabled.
            set
            {
                _isPowerLimitButtonEnabled = value;
                NotifyPropertyChanged("PowerLimitTooltip");
                NotifyPropertyChanged(nameof(IsPowerLimitButtonEnabled));
            }
        }

        public bool IsPowerUnlimited
        {
            get => _isPowerUnlimited;
            set
            {
                // Acts only on a real change while no apply is in progress. The stored state is
                // what SetPowerCurrentUnlimited reports after checking the controls again, not the
                // requested value, so a cancelled or failed apply leaves the toggle showing the
                // controls' actual state.
                if (value != _isPowerUnlimited && !_isSettingPowerUnlimited)
                {
                    _isSettingPowerUnlimited = true;
                    _isPowerUnlimited = SetPowerCurrentUnlimited(value);
                    _isSettingPowerUnlimited = false;
                    UpdatePowerLimitButton();
                    NotifyPropertyChanged(nameof(IsPowerUnlimited));
                }
            }
        }

        public bool IsPowerLimitModified
        {
            get => _isPowerLimitModified;
            set
            {
                _isPowerLimitModified = value;
                NotifyPropertyChanged(nameof(IsPowerLimitModified));
            }
        }

        public ICommand DiscardPowerLimitCommand { get; set; }


        private void DiscardPowerLimitChanges()
        {
            // Re-proposes each wrapped control's active value, which replaces any pending proposal
            // for it.
            if (IsPowerLimitModified)
            {
                _controls.ForEach((cw) => _tuningManager.ProposeChange(cw.Control, cw.Control.ActiveValue, BravaRex.Common.TuningOperation.Undefined));
            }
        }

        public PowerLimitToolTipModel PowerLimitTooltip { get; set; }

        private void CheckIsPowerLimitEnabled()
        {
            // Enabled when any control's active or default value is below its maximum. With an
            // empty list, Any is false, so the button is disabled.
            if (_controls.Any(cw => cw.Control.ActiveValue.Value < cw.MaxValue.Value || cw.Control.DefaultValue.Value < cw.MaxValue.Value))
            {
                IsPowerLimitButtonEnabled = true;
            }
            else
                IsPowerLimitButtonEnabled = false;
        }

        private bool CheckIsPowerCurrentUnlimited()
        {
            // Uses proposed values, so pending edits count. For example, PL1 proposed at 125 with
            // max 125 and PL2 proposed at 100 with max 150 gives false. With an empty list, All
            // returns true.
            if (_controls.All(cw => cw.Control.ProposedValue.Value >= cw.MaxValue.Value))
            {
                return true;
            }
            else
                return false;
        }

        private bool SetPowerCurrentUnlimited(bool unlimit)
        {
            bool operationResult = false;

            try
            {
                // When other proposals are pending, Yes keeps them and continues, Cancel (null)
                // stops immediately, and No discards them inside a DiscardChanges operation
                // bracket before continuing.
                if (_tuningManager.GetProposedChangesCount() > 0)
                {
                    var inputManager = IoC.Resolve<IInputManager>();
                    var mb = IoC.Resolve<IMessageBox>();
                    var response = inputManager.MessageBoxYesNo(mb,
                        "Proposed Changes",
                        "You have proposed tuning changes. Click Apply/Discard Changes to continue or Cancel to exit.",
                        "Apply Changes", "Discard Changes", true);

                    if (response == true)
                    {
                        // keep proposed changes
                    }
                    else if (response == null)
                    {
                        // The setter only calls this when the requested state differs from the
                        // stored one, so !unlimit is the state the toggle already had.
                        return !unlimit;
                    }
                    else
                    {
                        _operationNotifier.StartOperation(TuningOperation.DiscardChanges);
                        try
                        {
                            _tuningManager.DiscardChanges();
                        }
                        finally
                        {
                            // In the finally block, so the notifier's operation is always finished
                            // even if discarding throws.
                            _operationNotifier.FinishOperation(true);
                        }
                    }
                }
                // Skips the work when the controls are already in the requested state. Each branch
                // proposes the whole list first and applies only if proposing succeeded.
                if (CheckIsPowerCurrentUnlimited() != unlimit)
                {
                    DisplayWaitCursor(true);
                    if (unlimit)
                    {
                        var proposal = new XtuTuningChangeList();

                        // One item per wrapped control, carrying the GetMaxValue choice.
                        _controls.ForEach((cw) => proposal.ProposedValues.Add(new TuningItem(cw.Control.Id, cw.GetMaxValue(), true, false)));

                        operationResult = _tuningManager.ProposeChanges(proposal, BravaRex.Common.TuningOperation.Undefined);
                        if (operationResult)
                        {
                            operationResult = _tuningManager.ApplyChanges(false, false);
                        }
                    }
                    else
                    {
                        var inputManager = IoC.Resolve<IInputManager>();
                        var mb = IoC.Resolve<IMessageBox>();
                        // Turning the optimization off asks for confirmation first; any answer
                        // other than Yes leaves operationResult false and changes nothing.
                        var response = inputManager.MessageBoxYesNo(mb,
                            "Return to Defaults",
                            "Turning off Power/Current Optimization will return power and current settings to their default values. Do you want to continue?",
                            "Yes", "No");
                        if (response == true)
                        {
                            var proposal = new XtuTuningChangeList();

                            // One item per wrapped control, carrying the GetMinValue choice, which
                            // keeps lower active values.
                            _controls.ForEach((cw) => proposal.ProposedValues.Add(new TuningItem(cw.Control.Id, cw.GetMinValue(), true, false)));

                            operationResult = _tuningManager.ProposeChanges(proposal, BravaRex.Common.TuningOperation.Undefined);
                            if (operationResult)
                            {
                                operationResult = _tuningManager.ApplyChanges(false, false);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                BravaRex.Common.Log.LogError("Failure to set power/current limits to {0}\n{1}", (unlimit) ? "optimized" : "defaults", ex);
            }
            finally
            {
                // The finally block also runs on the cancel return, so the result is logged and
                // the wait cursor cleared on every path.
                BravaRex.Common.Log.LogImportant("SetPowerCurrentUnlimited restults [{0}]", operationResult.ToString());
                DisplayWaitCursor(false);
            }
            // The button state and the returned value are both recomputed from the controls,
            // whatever the operation's outcome.
            CheckIsPowerLimitEnabled();

            return CheckIsPowerCurrentUnlimited();
        }

        private TuningValue GetMaxTuningValue(TuningValue a, TuningValue b)
        {
            return a.Value > b.Value ? a : b;
        }

        private void UpdatePowerLimitButton()
        {
            if (this.PowerLimitTooltip == null) PowerLimitTooltip = new PowerLimitToolTipModel();
            else PowerLimitTooltip.Reset();

            // Enabled controls add their names to Description in turn: PL1 and PL2 end with a
            // comma, and IccMax, or package current when IccMax is absent, closes the sentence
            // with "and" plus the name. With only PL1 and PL2, the trailing ", " is cut and
            // replaced by a full stop.
            PowerLimitTooltip.Description = PowerLimitTooltip.DescriptionBase;

            if (_powerLimit1Control != null && _powerLimit1Control.IsEnabled)
            {
                PowerLimitTooltip.PL1Name = _powerLimit1Control.Name;
                PowerLimitTooltip.PL1Value = _powerLimit1Control.ProposedValue.Display;
                PowerLimitTooltip.Description += _powerLimit1Control.Name + " (PL1), ";
                PowerLimitTooltip.PL1Visible = Visibility.Visible;
            }
            if (!_isPL2Disabled && _powerLimit2Control != null && _powerLimit2Control.IsEnabled)
            {
                PowerLimitTooltip.PL2Name = _powerLimit2Control.Name;
                PowerLimitTooltip.PL2Value = _powerLimit2Control.ProposedValue.Display;
                PowerLimitTooltip.Description += _powerLimit2Control.Name + " (PL2), ";
                PowerLimitTooltip.PL2Visible = Visibility.Visible;
            }
            if (_iccMaxControl != null && _iccMaxControl.IsEnabled)
            {
                PowerLimitTooltip.IccMaxName = _iccMaxControl.Name;
                PowerLimitTooltip.IccMaxValue = _iccMaxControl.ProposedValue.Display;
                PowerLimitTooltip.Description += "and " + _iccMaxControl.Name + ".";
                PowerLimitTooltip.IccMaxVisible = Visibility.Visible;
            }
            else if (_packageCurrentControl != null && _packageCurrentControl.IsEnabled)
            {
                PowerLimitTooltip.PCLName = _packageCurrentControl.Name;
                PowerLimitTooltip.PCLMaxValue = _packageCurrentControl.ProposedValue.Display;
                PowerLimitTooltip.Description += "and " + _packageCurrentControl.Name + ".";
                PowerLimitTooltip.PCLMaxVisible = Visibility.Visible;
            }
            else
            {
                PowerLimitTooltip.Description = PowerLimitTooltip.Description.Substring(0, PowerLimitTooltip.Description.Length - 2) + ".";
            }

            // The label has three states: an offer to optimize, an offer to turn the optimization
            // off, and a plain "optimized" label when limits are already unlimited and nothing
            // remains below a maximum.
            ToggleLabel = IsPowerUnlimited ? "Turn off Power/Current Optimization" : "Optimize Power & Current Limits";
            if (IsPowerUnlimited && !IsPowerLimitButtonEnabled) ToggleLabel = "Power & Current Limits Optimized";

            NotifyPropertyChanged(nameof(PowerLimitTooltip));
            NotifyPropertyChanged(nameof(ToggleLabel));
        }

        private void OnPL2EnabledUpdate(object sender, EventArgs e)
        {
            TuningValue controlValue = _powerLimit2EnabledControl.ActiveValue as TuningValue;
            decimal valueToCompare = controlValue.Value;

            // Refreshes only once the PL2-enable control's active value equals its proposed value,
            // that is, after a change has been applied rather than merely proposed.
            if (valueToCompare.Equals(_powerLimit2EnabledControl.ProposedValue.Value))
            {
                RefreshView();
            }
        }

        private void RefreshView()
        {
            // Rebuilds the wrapped list first so that PL2 joins or leaves it before the state and
            // tooltip are recomputed.
            SetupControls();
            _isPowerUnlimited = CheckIsPowerCurrentUnlimited();
            NotifyPropertyChanged(nameof(IsPowerUnlimited));
            CheckIsPowerLimitEnabled();
            UpdatePowerLimitButton();
        }

        private void OnPowerLimitsUpdated(object sender, EventArgs e)
        {
            // Updates caused by this view model's own apply are ignored.
            if (this._isSettingPowerUnlimited)
                return;
            TuningControl control = sender as TuningControl;

            // update button state when new values have been saved into proposed values
            if(IsPowerLimitModified == false && control.ActiveValue != control.ProposedValue)
            {
                this.IsPowerLimitModified = true;
            }
            else if(IsPowerLimitModified == true)
            {
                // Once set, the flag is cleared only when CheckIsPowerLimitModified finds that
                // every control's active and proposed numbers match again.
                IsPowerLimitModified = CheckIsPowerLimitModified();
            }

            CheckIsPowerLimitEnabled();
            // Assigned directly rather than through the setter, so an external edit updates the
            // toggle without applying anything.
            _isPowerUnlimited = CheckIsPowerCurrentUnlimited();
            NotifyPropertyChanged(nameof(IsPowerUnlimited));
            UpdatePowerLimitButton();
        }

        private bool CheckIsPowerLimitModified()
        {
            // True when any wrapped control's proposed number differs from its active number.
            if (_controls.Any(cw => cw.Control.ActiveValue.Value != cw.Control.ProposedValue.Value))
            {
                return true;
            }
            else
                return false;
        }
    }
}
