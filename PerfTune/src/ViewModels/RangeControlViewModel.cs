/*
 * Presents one tuning control's list of possible values as tick indexes 0..Count-1 for a slider,
 * combo box, repeat buttons and a radio pair. Attached properties hook the controls to handlers
 * that receive tags naming this view model. These handlers call UpdateValue, RepeatButtonClick,
 * ButtonClick and MouseCaptureChanged. They move currentTickValue, step over undefined or
 * forbidden entries, and propose the value through the manual tuning manager. When a proposal
 * fails, the view snaps back to the active value. UpdateValues rebuilds the shown state from the
 * control and also runs on the control's OnUpdateValues event. While it runs, proposals are
 * switched off.
 */
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using PerfTune.Helpers;
using PerfTune.Interfaces;
using PerfTune.ViewModelHelpers;
using PerfTune.Views;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PerfTune.ViewModels
{
    public class RangeControlViewModel :
        ManualControlViewModelBase,
        IComboBoxViewModelHandler,
        ISliderViewModel,
        IRepeatButtonViewModel,
        IButtonViewModel,
        IMouseMoveViewModelHandler
    {
        #region private fields

        /// <summary>
        /// Compared with the string control Id through ToString, so it matches the Id "190".
        /// </summary>
        private const uint VccAnalogOffsetControlId = 190;

        /// <summary>
        /// Resolved in SetupViewModel, and only when a non-null control is given.
        /// </summary>
        PerfTune.Interfaces.IManualTuningManager manualTuningManager;

        // Dependency Properties for attached behaviors
        public static readonly DependencyProperty UndoButtonHandlerProperty = DependencyProperty.RegisterAttached(
            "UndoButtonHandler",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// Each of these attached bool flags registers a shared handler Callback as its change
        /// callback. RadioValueNotify instead uses RadioValueChanged, defined below.
        /// </summary>
        public static readonly DependencyProperty ComboChangedNotifyProperty = DependencyProperty.RegisterAttached(
            "ComboChangedNotify",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, ComboBoxViewModelHandler.Callback));

        public static readonly DependencyProperty SliderValueNotifyProperty = DependencyProperty.RegisterAttached(
            "SliderValueNotify",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, SliderViewModelHandler.Callback));

        public static readonly DependencyProperty MouseMoveHandlerProperty = DependencyProperty.RegisterAttached(
            "MouseMoveHandler",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));

        /// <summary>
        /// Setting this flag to true on a RadioButton subscribes ControlChecked and
        /// ControlUnchecked, and setting it to false removes them.
        /// </summary>
        public static readonly DependencyProperty RadioValueNotifyProperty = DependencyProperty.RegisterAttached(
            "RadioValueNotify",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, RadioValueChanged));

        public static readonly DependencyProperty IncrementButtonHandlerProperty = DependencyProperty.RegisterAttached(
            "IncrementButtonHandler",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, RepeatButtonViewModelHandler.Callback));

        public static readonly DependencyProperty DecrementButtonHandlerProperty = DependencyProperty.RegisterAttached(
            "DecrementButtonHandler",
            typeof(bool),
            typeof(RangeControlViewModel),
            new UIPropertyMetadata(false, RepeatButtonViewModelHandler.Callback));

        /// <summary>
        /// Set to false only while UpdateValues runs. ChangeValue and UpdateTickValue then propose
        /// nothing, so refreshes that reach the input handlers cannot start a proposal.
        /// </summary>
        bool changesCauseProposals = true;
        /// <summary>
        /// Written by MouseCaptureChanged. While it is true, slider moves only update the displayed
        /// tick, and the proposal waits until release.
        /// </summary>
        bool isSliderMouseCaptured = false;

        /// <summary>
        /// An index into tuningControl.PossibleValues. FindTickIndex returns -1 when the value is
        /// not in the list, and that -1 can be stored here.
        /// </summary>
        private int currentTickValue;
        /// <summary>
        /// The tick that the repeat buttons step from when the current tick is undefined, as set by
        /// UpdateValues and SetupViewModel.
        /// </summary>
        private int lastDefinedTickValue;
        /// <summary>
        /// True once lastDefinedTickValue has been recorded for the current run of undefined or
        /// disallowed proposed values. UpdateValues clears it when a defined value is proposed.
        /// </summary>
        private bool setLastTickValue;
        #endregion
        #region public properties
        public bool ChangesCauseProposals
        {
            get { return changesCauseProposals; }
            set { changesCauseProposals = value; }
        }

        /// <summary>
        /// This is a helper property used to track where the ganged value should be (during changes)
        /// </summary>
        public int CurrentTickValue
        {
            get { return currentTickValue; }
            set { currentTickValue = value; }
        }

        /// <summary>
        /// Controls whether we should remeber the current tick value as a last known defined value
        /// </summary>
        public bool SetLastTickValue
        {
            get { return setLastTickValue; }
            set { setLastTickValue = value; }
        }

        /// <summary>
        /// Stores the tick value of the last known defined tuningValue
        /// </summary>
        public int LastDefinedTickValue
        {
            get { return lastDefinedTickValue; }
            set { lastDefinedTickValue = value; }
        }

        #endregion
        #region constructors

        /// <summary>
        /// When set, it is called with each possible value's display text and its index, and its
        /// result replaces that text in PossibleValues.
        /// </summary>
        Func<string, int, string> _displayValueConverter = null;
        public RangeControlViewModel(PerfTuneCommon.DataClasses.TuningControl control, Func<string, int, string> displayValueConverter)
            : base(control)
        {
            _displayValueConverter = displayValueConverter;
            SetupViewModel(control);
        }

        public RangeControlViewModel(PerfTuneCommon.DataClasses.TuningControl control)
            : base(control)
        {
            SetupViewModel(control);
        }

        /// <summary>
        /// With a null control this returns at once: no manager is resolved, no event is
        /// subscribed, and no tags are created.
        /// </summary>
        private void SetupViewModel(PerfTuneCommon.DataClasses.TuningControl control)

        {
            if (control == null)
            {
                return;
            }
            manualTuningManager = IoC.Resolve<PerfTune.Interfaces.IManualTuningManager>();

            //disable buttons by default
            ButtonsVisible = false;

            //set up the inital view values
            currentTickValue = FindTickIndex(control.ProposedValue);
            // Starts the last defined tick at the proposed tick and marks it as recorded, so the
            // first UpdateValues does not overwrite it.
            lastDefinedTickValue = currentTickValue;
            setLastTickValue = true;
            CurrentValue = currentTickValue;
            DisplayActiveValue = control.ActiveValue.Display;
            DisplayDefaultValue = control.DefaultValue.Display;
            DisplayProposedValue = control.ProposedValue.Display;
            DisplayName = control.Name;

            // Removed again in Dispose.
            tuningControl.OnUpdateValues += new EventHandler(OnUpdateValues);

            // The slider works in ticks, not values. Five possible values give a range of 0..4. A
            // NaN MinimumValue or MaximumValue means ChangeValue and UpdateTickValue do no
            // clamping.
            Minimum = 0;
            MinimumValue = double.NaN;
            Maximum = control.PossibleValues.Count - 1;
            MaximumValue = double.NaN;
            RebootRequired = control.IsRebootRequired;
            IsUndervoltProtected = control.IsUndervoltProtected;
            ControlType = control.ControlType;
            Description = control.Description;
            IsControlEnabled = control.IsEnabled;
            IsLockedPart = control.IsLockedPart;
            IsFavoredCore = control.IsFavoredCore;

            UpdatePossibleValues(control);
            UpdateValues();

            // The offset control, when undervolt protected, reports that it cannot be set to its
            // default. This matches the check in CanControlBeSetToDefault.
            if (control.Id.Equals(VccAnalogOffsetControlId.ToString()) && control.IsUndervoltProtected)
            {
                IsDefaultSettable = false;
            }
            else
            {
                IsDefaultSettable = true;
            }

            // The ids take the form "TuningSlider:12:Thumb" for a control whose Id is "12".
            ComboAutomationId = StringHelpers.FormatNeutral("TuningCombo:{0}", tuningControl.Id);
            SliderAutomationId = StringHelpers.FormatNeutral("TuningSlider:{0}", tuningControl.Id);
            SliderThumbAutomationId = StringHelpers.FormatNeutral("TuningSlider:{0}:Thumb", tuningControl.Id);
            SliderLowAutomationId = StringHelpers.FormatNeutral("TuningSlider:{0}:LowSlider", tuningControl.Id);
            SliderHighAutomationId = StringHelpers.FormatNeutral("TuningSlider:{0}:HighSlider", tuningControl.Id);
            InfoIconAutomationId = StringHelpers.FormatNeutral("TuningInfo:{0}", tuningControl.Id);
            RestartIconAutomationId = StringHelpers.FormatNeutral("TuningRestart:{0}", tuningControl.Id);
            UndervoltIconAutomationId = StringHelpers.FormatNeutral("TuningUndervolt:{0}", tuningControl.Id);
            DiscardButtonAutomationId = StringHelpers.FormatNeutral("TuningDiscard:{0}", tuningControl.Id);
            DecrementButtonAutomationId = StringHelpers.FormatNeutral("TuningDecrement:{0}", tuningControl.Id);
            IncrementButtonAutomationId = StringHelpers.FormatNeutral("TuningIncrement:{0}", tuningControl.Id);
            SetupTags();
        }

        /// <summary>
        /// Recomputes the tick from the proposed value. If that value is not in PossibleValues,
        /// CurrentValue becomes -1.
        /// </summary>
        protected virtual void UpdateRangeViewValues()
        {
            currentTickValue = FindTickIndex(tuningControl.ProposedValue);
            CurrentValue = currentTickValue;
            RebootRequired = tuningControl.IsRebootRequired;
            DisplayProposedValue = tuningControl.ProposedValue.Display;
            DisplayActiveValue = tuningControl.ActiveValue.Display;
        }

        protected virtual void UpdatePossibleValues(PerfTuneCommon.DataClasses.TuningControl control)
        {
            // The list is rebuilt only when it is missing or the count has changed. Entries whose
            // count stays the same but whose text changes are kept as they were.
            if ((PossibleValues == null) || (tuningControl.PossibleValues.Count != PossibleValues.Count))
            {
                //fill in the possible values combo
                PossibleValues = new List<string>();
                for (int index = 0; index < control.PossibleValues.Count; index++)
                {
                    string displayValue = (_displayValueConverter == null) ? control.PossibleValues[index].Display : _displayValueConverter.Invoke(control.PossibleValues[index].Display, index);
                    PossibleValues.Add(displayValue);
                }
                NotifyPropertyChanged("PossibleValues");
            }
        }

        public string RestartIconAutomationId { get; set; }
        public string DiscardButtonAutomationId { get; set; }
        public string DecrementButtonAutomationId { get; set; }
        public string IncrementButtonAutomationId { get; set; }
        public string InfoIconAutomationId { get; set; }
        public string UndervoltIconAutomationId { get; set; }
        public string SliderAutomationId { get; set; }
        public string SliderThumbAutomationId { get; set; }
        public string SliderLowAutomationId { get; set; }
        public string SliderHighAutomationId { get; set; }
        public string ComboAutomationId { get; set; }
        public bool IsSliderEnabled { get; set; }
        public bool ButtonsVisible { get; private set; }

        public int SliderValue { get; set; }
        public double Minimum { get; private set; }
        public double MinimumValue { get; set; }
        public double Maximum { get; private set; }
        public double MaximumValue { get; set; }

        /// <summary>
        /// Callback from the Discard Button Click
        /// </summary>
        public void Discard()
        {
            DiscardChanges();
        }

        /// <summary>
        /// Create a Manual Tuning proposal list
        /// </summary>
        public virtual void CreateProposalList(Intel.Overclocking.SDK.Profile.TuningValue newValue, TuningOperation operation)
        {
            // The manager's result is discarded here, unlike in the bool overload below.
            manualTuningManager.ProposeChange(tuningControl, newValue, operation);
        }
        /// <summary>
        /// Always proposes as part of a chain. UpdateTickValue returns this result, and a false
        /// makes its callers snap back to the active value.
        /// </summary>
        public virtual bool CreateProposalList(Intel.Overclocking.SDK.Profile.TuningValue newValue)
        {
            return manualTuningManager.ProposeChange(tuningControl, newValue, TuningOperation.Chain);
        }

        /// <summary>
        /// This method changes the value of the control (UI)
        /// Depending on the ticks value, it then calculates the index of the possible value of the tuning controls array
        /// If the value is defined, then proposal chages are made
        /// </summary>
        /// <param name="ticks"></param>
        /// <param name="discardingChanges"></param>
        public void ChangeValue(int ticks, bool discardingChanges)
        {
            // A locked part ignores the change completely, including the UpdateValues refresh
            // below.
            if (IsLockedPart)
            {
                return;
            }

            // The step is applied to CurrentValue, the displayed tick, not to currentTickValue.
            // For example, CurrentValue 3 with ticks -1 targets index 2.
            int newIndex = CurrentValue + ticks;
            //do we only proposes changes if this is a valid, defined value
            if (changesCauseProposals && (newIndex >= 0 && newIndex < tuningControl.PossibleValues.Count && (discardingChanges || !tuningControl.PossibleValues[newIndex].Value.Equals((decimal)Constants.TuningControlUndefinedValue))) && CanControlBeSetToDefault(tuningControl.PossibleValues[newIndex].Value))

            {
                // This line is reached only for an in-range index that CanControlBeSetToDefault
                // allows, and whose value is defined unless changes are being discarded. With
                // MaximumValue 1.5, a value of 2 is proposed as 1.5.
                var newValue = tuningControl.PossibleValues[newIndex];

                //bound the newValue between the minumum and maximum values
                if (!double.IsNaN(MaximumValue) && (double)newValue.Value > MaximumValue)
                {
                    newValue.Value = (decimal)MaximumValue;
                }
                else if (!double.IsNaN(MinimumValue) && (double)newValue.Value < MinimumValue)
                {
                    newValue.Value = (decimal)MinimumValue;
                }

                // Discarding changes is a single operation, so we use it here; Otherwise, assume this is part of a chain of operations
                TuningOperation operation = discardingChanges ?
                    TuningOperation.SingleValue :
                    TuningOperation.Chain;

                CreateProposalList(newValue, operation);
            }
            // This runs whether or not a proposal was made, so the view always resynchronises to
            // the control's proposed value.
            UpdateValues();
        }

        /// <summary>
        /// This method handles events that happen when dealing with actual tuning changes
        /// It calculates the index of the possible value of the tuning controls array
        /// If the value is defined, then proposal chages are made
        /// </summary>
        /// <returns></returns>
        public bool UpdateTickValue()
        {
            // Returning true for a locked part stops the callers from snapping back to the active
            // value.
            if (IsLockedPart)
            {
                return true;
            }

            // Uses currentTickValue, which the input handlers have already adjusted, rather than
            // the displayed CurrentValue.
            int newIndex = currentTickValue;

            if (changesCauseProposals && (newIndex >= 0 && newIndex < tuningControl.PossibleValues.Count && (!tuningControl.PossibleValues[newIndex].Value.Equals((decimal)Constants.TuningControlUndefinedValue))) && CanControlBeSetToDefault(tuningControl.PossibleValues[newIndex].Value))        
            {
                var newValue = tuningControl.PossibleValues[newIndex];

                //bound the newValue between the minumum and maximum values
                if (!double.IsNaN(MaximumValue) && (double)newValue.Value > MaximumValue)
                {
                    newValue.Value = (decimal)MaximumValue;
                }
                else if (!double.IsNaN(MinimumValue) && (double)newValue.Value < MinimumValue)
                {
                    newValue.Value = (decimal)MinimumValue;
                }

                return CreateProposalList(newValue);
            }
            // False covers an out-of-range index, an undefined entry, a disallowed default, and
            // the time while UpdateValues has proposals switched off.
            return false;
        }

        /// <summary>
        /// Only the two end entries are redirected. With six values where index 5 is undefined,
        /// choosing 5 gives 4, and an undefined index 0 gives 1. An undefined entry in the middle
        /// is kept.
        /// </summary>
        private void DisallowUserSelectionOfUndefined(int tickValue)
        {
            //prevent user selection of undefined, and jump to an extremity instead
            if (tickValue == tuningControl.PossibleValues.Count - 1 && tuningControl.PossibleValues[tickValue].Value.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                currentTickValue = tickValue - 1;
            }
            else if (tickValue == 0 && tuningControl.PossibleValues[tickValue].Value.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                currentTickValue = tickValue + 1;
            }
            else
            {
                currentTickValue = tickValue;
            }
        }

        /// <summary>
        /// A forbidden entry moves one tick up. There is no bounds check here.
        /// </summary>
        private void DisallowUserSelectionOfDefault(int tickValue)
        {
            if (CanControlBeSetToDefault(tuningControl.PossibleValues[tickValue].Value))
            {
                currentTickValue = tickValue;
            }
            else
            {
                //jump to next possible value
                currentTickValue = tickValue + 1;
            }
        }

        /// <summary>
        /// Implementation for IComboBoxViewModelHandler
        /// </summary>
        public void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex)
        {

            int tickValue = selectedIndex;
            // A combo box reports -1 when nothing is selected.
            if (tickValue == -1)
            {
                return;
            }

            // Choosing the tick that is already current does nothing, which avoids proposing the
            // same value again.
            if (currentTickValue == tickValue)
            {
                return;
            }

            DisallowUserSelectionOfUndefined(tickValue);
            DisallowUserSelectionOfDefault(tickValue);

            //if the mouse isn't down, immediatley handle the combo change
            if (!isSliderMouseCaptured)
            {
                // With no slider drag in progress, the selection is proposed at once. On failure,
                // both ticks return to the active value's index.
                if (!UpdateTickValue())
                {
                    //allow to permit sending last known valid value
                    currentTickValue = CurrentValue = FindTickIndex(tuningControl.ActiveValue);
                    UpdateValues();
                }
            }
        }

        /// <summary>
        /// Implementation for ISliderViewModel
        /// </summary>
        public void UpdateValue(string propertyName, double newValue)
        {
            // The slider value is truncated to a whole tick, so 2.7 becomes 2.
            int tickValue = (int)newValue;
            if (tickValue == -1)
            {
                return;
            }

            if (currentTickValue == tickValue)
            {
                return;
            }

            // Tick 0 gets only the default check. Every other tick gets the undefined check, which
            // also covers the last index.
            if (tickValue.Equals(0))
            {
                DisallowUserSelectionOfDefault(tickValue);
            }
            else
            {
                DisallowUserSelectionOfUndefined(tickValue);
            }

            //if the mouse isn't down, imediatley send the slider value, otherwise ...
            if (!isSliderMouseCaptured)
            {
                // A click or keyboard move without a drag proposes at once, and snaps back to the
                // active value if that fails.
                if (!UpdateTickValue())
                {
                    //allow to permit sending last known valid value
                    currentTickValue = CurrentValue = FindTickIndex(tuningControl.ActiveValue);
                    UpdateValues();
                }
            }
            else
            {
                //...only send a new value if it differs from what it already has
                if ((int)CurrentValue != this.SliderValue)
                {
                    // This is compared before CurrentValue is updated below. It therefore sets the
                    // drag's IsModified from the previous tick against SliderValue from the last
                    // UpdateValues.
                    this.IsModified = true;
                }
                else
                {
                    this.IsModified = false;
                }
                NotifyPropertyChanged("IsModified");

                //in any case update the "ticks" value of the slider
                CurrentValue = currentTickValue;
                // Only the display follows the drag. The proposal waits for MouseCaptureChanged on
                // release.
                NotifyPropertyChanged("CurrentValue");
            }
        }

        /// <summary>
        /// Intercepts the mouse capture of teh slider (keeps track fo whether the slider is down or not)
        /// </summary>        
        public void MouseCaptureChanged(string propertyName, bool isCaptured)
        {
            // Recording this first makes later UpdateValue calls propose at once again after
            // release.
            isSliderMouseCaptured = isCaptured;

            //if the mouse isn't down, update the Proposal
            if (!isCaptured)
            {
                // On release, the final tick is proposed, and a failure snaps back to the active
                // value.
                if (!UpdateTickValue())
                {
                    //update the UI with teh propsoed value if it reflects reality for this control, otherwise force it to snap back
                    currentTickValue = CurrentValue = FindTickIndex(tuningControl.ActiveValue);
                    UpdateValues();
                }

                //clean up the "clicked" statbe if we reset the value of the slider
                if (tuningControl.ActiveValue == tuningControl.ProposedValue)
                {
                    // When the proposal ends equal to the active value, the modified marker left
                    // by the drag is cleared.
                    IsModified = false;
                    NotifyPropertyChanged("IsModified");
                    UpdateValues();
                }
            }            
        }

        public void RepeatButtonClick(string propertyName)
        {
            // Names other than "Decrement" and "Increment" leave delta at 0, so nothing changes.
            int delta = 0;
            switch (propertyName)
            {
                case "Decrement":
                    // From an undefined tick, the step is taken from the last defined tick. With
                    // lastDefinedTickValue 4 and currentTickValue 7, Decrement gives delta -4 and
                    // lands on 3, and Increment gives -2 and lands on 5.
                    if (IsUndefined)
                    {
                        delta = lastDefinedTickValue - 1 - currentTickValue;
                    }
                    else
                    {
                        delta = -1;
                    }
                    break;

                case "Increment":
                    if (IsUndefined)
                    {
                        delta = lastDefinedTickValue + 1 - currentTickValue;
                    }
                    else
                    {
                        delta = 1;
                    }
                    break;
            }

            //if we're changing by a defined amount, apply the change
            if (delta != 0)
            {
                // currentTickValue moves by the same delta that ChangeValue adds to CurrentValue.
                currentTickValue += delta;
                ChangeValue(delta, false);
            }
        }



        /// <summary>
        /// Only "Undo", the name set in UndoTag, has an effect.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "Undo":
                    DiscardChanges();
                    break;
            }
        }

        public void MouseEnter(string propertyName)
        {
            ShowButtons(true);
        }

        public void MouseLeave(string propertyName)
        {
            ShowButtons(false);
        }

        /// <summary>
        /// This is the mouse-move callback of the handler interface and does nothing.
        /// </summary>
        public void MouseMove(string propertyName, object sender, MouseEventArgs e)
        {
            //unused
        }

        #endregion

        #region private methods

        /// <summary>
        /// The delta is measured from currentTickValue, but ChangeValue adds it to CurrentValue.
        /// With discarding set, an undefined active value may be proposed, and the operation is
        /// SingleValue. For example, active index 2 with currentTickValue 5 gives delta -3.
        /// </summary>
        protected override void DiscardChanges()
        {
            int activeValueIndex = FindTickIndex(tuningControl.ActiveValue);

            int delta = activeValueIndex - currentTickValue;
            ChangeValue(delta, true);
        }

        /// <summary>
        /// Toggle button visibility
        /// </summary>
        /// <param name="show"></param>
        private void ShowButtons(bool show)
        {
            //done for the special case of control ID for the offset slider where control type is range, but with radio buttons.
            if ((ControlType == ControlType.DiscreteRange || ControlType == ControlType.DiscreteMulti) && tuningControl.IsEnabled)
            {
                // Only enabled DiscreteRange and DiscreteMulti controls show or hide their buttons
                // on hover. Other types keep ButtonsVisible false.
                ButtonsVisible = show;
                NotifyPropertyChanged("ButtonsVisible");
            }
        }
        #endregion

        #region protected methods
        /// <summary>
        /// Subscribed to the tuning control in SetupViewModel, so any update to the control
        /// refreshes this view.
        /// </summary>
        protected virtual void OnUpdateValues(object sender, EventArgs e)
        {
            UpdateValues();
        }

        public bool IsDefaultSettable { get; protected set; }

        /// <summary>
        /// Rebuilds all shown state from tuningControl and raises the change notifications.
        /// Proposals stay switched off throughout, and the finally block turns them back on even if
        /// something throws.
        /// </summary>
        public void UpdateValues()
        {
            changesCauseProposals = false;

            try
            {                
                //fill in the possible values
                UpdatePossibleValues(tuningControl);

                //set up the proposal stuff
                if (tuningControl.ProposedValue.Value.Equals((decimal)Constants.TuningControlUndefinedValue) ||
                    (!CanControlBeSetToDefault(tuningControl.ProposedValue.Value)))
                {
                    // This runs before UpdateRangeViewValues, so currentTickValue still holds the
                    // tick from before the refresh. That earlier tick is saved once per run of
                    // undefined or disallowed proposed values.
                    if (!setLastTickValue)
                    {
                        lastDefinedTickValue = currentTickValue;
                        setLastTickValue = true;
                    }
                }
                else
                {
                    setLastTickValue = false;
                }

                UpdateRangeViewValues();

                // A locked part always shows as disabled, even when the control itself is enabled.
                IsControlEnabled = tuningControl.IsEnabled && !IsLockedPart;
                IsSliderEnabled = tuningControl.IsEnabled && !IsLockedPart;

                Description = tuningControl.Description;

                if (tuningControl.ActiveValue != tuningControl.ProposedValue)
                {
                    IsModified = true;
                }
                else
                {
                    IsModified = false;
                }

                // SliderValue keeps the tick from this refresh. UpdateValue compares it against
                // the drag position.
                SliderValue = CurrentValue;

                NotifyPropertyChanged("SliderValue");
                NotifyPropertyChanged("IsModified");
                NotifyPropertyChanged("CurrentValue");
                NotifyPropertyChanged("DisplayActiveValue");
                NotifyPropertyChanged("DisplayProposedValue");
                NotifyPropertyChanged("IsControlEnabled");
                NotifyPropertyChanged("IsEnabled");
                NotifyPropertyChanged("IsSliderEnabled");
                NotifyPropertyChanged("RebootRequired");
                NotifyPropertyChanged("Description");
            }
            finally
            {
                changesCauseProposals = true;
            }
        }

        /// <summary>
        /// Returns false only for control "190" when undervolt protected, with a proposed value of
        /// zero and a non-zero active value. If the active value is already zero, zero is allowed.
        /// </summary>
        protected bool CanControlBeSetToDefault(decimal value)
        {
            if (tuningControl.Id.Equals(VccAnalogOffsetControlId.ToString()) && tuningControl.IsUndervoltProtected && value.Equals(decimal.Zero) && !tuningControl.ActiveValue.Value.Equals(decimal.Zero))
            {
                //disallow setting the Offset control to the default value if we're undervolt protected
                return false;
            }
            return true;
        }

        /// <summary>
        /// A linear search using the value type's == operator. It returns the first matching index,
        /// or -1 when no entry matches.
        /// </summary>
        protected int FindTickIndex(Intel.Overclocking.SDK.Profile.TuningValue currentValue)
        {
            for (int i = 0; i < tuningControl.PossibleValues.Count; i++)
            {
                if (tuningControl.PossibleValues[i] == currentValue)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A tick of -1 or one past the end counts as defined.
        /// </summary>
        bool IsUndefined
        {
            get
            {
                if (currentTickValue != -1 && currentTickValue < tuningControl.PossibleValues.Count)
                {
                    return tuningControl.PossibleValues[currentTickValue].Value.Equals((decimal)Constants.TuningControlUndefinedValue);
                }

                return false;
            }
        }
        #endregion

        #region Tag definitions

        public MouseMoveTag MouseMoveTag { get; set; }
        public ComboBoxChangedTag ComboChangedTag { get; set; }
        public ButtonTag UndoTag { get; set; }
        public SliderTag SliderTag { get; set; }
        public RepeatButtonTag DecrementTag { get; set; }
        public RepeatButtonTag IncrementTag { get; set; }
        public string AltName { get; set; }
        public String TileTooltip { get; set; }



        /// <summary>
        /// Static Get/Set pairs follow the attached-property naming pattern, so that XAML can set
        /// these flags on controls.
        /// </summary>
        public static bool GetComboChangedNotify(DependencyObject obj)
        {
            return (bool)obj.GetValue(ComboChangedNotifyProperty);
        }

        public static void SetComboChangedNotify(DependencyObject obj, bool value)
        {
            obj.SetValue(ComboChangedNotifyProperty, value);
        }

        public static bool GetUndoButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(UndoButtonHandlerProperty);
        }

        public static void SetUndoButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(UndoButtonHandlerProperty, value);
        }

        public static bool GetSliderValueNotify(DependencyObject obj)
        {
            return (bool)obj.GetValue(SliderValueNotifyProperty);
        }

        public static void SetSliderValueNotify(DependencyObject obj, bool value)
        {
            obj.SetValue(SliderValueNotifyProperty, value);
        }

        public static bool GetRadioValueNotify(DependencyObject obj)
        {
            return (bool)obj.GetValue(RadioValueNotifyProperty);
        }

        public static void SetRadioValueNotify(DependencyObject obj, bool value)
        {
            obj.SetValue(RadioValueNotifyProperty, value);
        }

        public static bool GetMouseMoveHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseMoveHandlerProperty);
        }

        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseMoveHandlerProperty, value);
        }

        public static bool GetIncrementButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(IncrementButtonHandlerProperty);
        }

        public static void SetIncrementButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(IncrementButtonHandlerProperty, value);
        }

        public static bool GetDecrementButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(DecrementButtonHandlerProperty);
        }

        public static void SetDecrementButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(DecrementButtonHandlerProperty, value);
        }

        /// <summary>
        /// For a DiscreteText pair, unchecking steps one tick down unless CurrentValue is already
        /// 0. From tick 1 this gives 0.
        /// </summary>
        static void ControlUnchecked(Object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null)
            {
                RangeControlViewModel viewModel = rb.Tag as RangeControlViewModel;
                if (viewModel != null)
                {
                    if (viewModel.ControlType == ControlType.DiscreteText)
                    {
                        //for the Text radio pair at the bottom of the control list, flip it back to Icon
                        if (viewModel.CurrentValue != 0)
                        {
                            viewModel.ChangeValue(-1, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checking steps one tick up unless CurrentValue is already 1. From tick 0 this gives 1.
        /// </summary>
        static void ControlChecked(Object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null)
            {
                RangeControlViewModel viewModel = rb.Tag as RangeControlViewModel;

                if (viewModel != null)
                {
                    if (viewModel.ControlType == ControlType.DiscreteText)
                    {
                        //for the Text radio pair at the bottom of the control list, flip it to Text
                        if (viewModel.CurrentValue != 1)
                        {
                            viewModel.ChangeValue(1, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The view model is read from the RadioButton's Tag when each Checked or Unchecked event
        /// fires, not when subscribing.
        /// </summary>
        static void RadioValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadioButton rb = d as RadioButton;
            if (rb != null)
            {
                if ((bool)e.NewValue)
                {
                    rb.Checked += ControlChecked;
                    rb.Unchecked += ControlUnchecked;
                }
                else
                {
                    rb.Checked -= ControlChecked;
                    rb.Unchecked -= ControlUnchecked;
                }
            }
        }

        /// <summary>
        /// The PropertyName strings are the values that RepeatButtonClick and ButtonClick switch
        /// on, so renaming one breaks that button.
        /// </summary>
        void SetupTags()
        {
            MouseMoveTag = new MouseMoveTag()
            {
                PropertyName = "Move",
                ViewModel = this
            };

            DecrementTag = new RepeatButtonTag()
            {
                PropertyName = "Decrement",
                ViewModel = this
            };

            IncrementTag = new RepeatButtonTag()
            {
                PropertyName = "Increment",
                ViewModel = this
            };

            ComboChangedTag = new ComboBoxChangedTag()
            {
                PropertyName = "ValueChanged",
                ViewModel = this
            };

            UndoTag = new ButtonTag()
            {
                PropertyName = "Undo",
                ViewModel = this
            };

            SliderTag = new SliderTag()
            {
                PropertyName = "SlideValue",
                ViewModel = this
            };
        }
        #endregion

        #region Events
        /// <summary>
        /// A new delegate for the same method and target counts as equal, so this removes the
        /// handler added in SetupViewModel.
        /// </summary>
        public override void Dispose()
        {
            if (tuningControl != null)
            {
                tuningControl.OnUpdateValues -= new EventHandler(OnUpdateValues);
            }
            base.Dispose();
        }
        #endregion
    }
}
