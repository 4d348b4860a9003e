using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System;
using System.Globalization;
using System.Windows;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// ViewModel Command for tuning binary pcode controls
    /// </summary>
    public class CheckboxControlViewModel : ManualControlViewModelBase, IButtonViewModel
    {
        private IManualTuningManager tuningManager;

        // The options available for a binary pcode are: 0 (false) or 1 (true)
        private TuningValue offValue;
        private TuningValue onValue;

        public CheckboxControlViewModel(TuningControl ctrl)
        {
            ControlType = ControlType.Checkbox;
            tuningControl = ctrl;
            tuningManager = IoC.Resolve<IManualTuningManager>();

            // Get the values from the per core control as the value sets may be different
            foreach (TuningValue value in ctrl.PossibleValues)
            {
                // Values other than 0 and 1 are ignored. If one repeats, the last match wins.
                if (value.Value.Equals(0))
                {
                    offValue = value;
                }
                else if (value.Value.Equals(1))
                {
                    onValue = value;
                }
            }

            // Subscribed before the initial OnUpdateValues call below, so later manager updates
            // reach this view model.
            tuningControl.OnUpdateValues += OnUpdateValues;

            // Both ends must exist, because ProposeValue sends one of them as the proposal.
            Contract.Assert(onValue != null, "onValue must not be null");
            Contract.Assert(offValue != null, "offValue must not be null");

            // Setup up view model properties
            DisplayDefaultValue = ctrl.DefaultValue.Display;
            DisplayActiveValue = ctrl.ActiveValue.Display;
            DisplayProposedValue = ctrl.ProposedValue.Display;
            Description = ctrl.Description;

            // Initial sync of IsModified, UndoTag and the display text before the first binding
            // read. The sender and args are not used.
            OnUpdateValues(null, null);
        }

        public ButtonTag UndoTag { get; private set; }

        // Setup the Two Way Data Bindings
        /// <summary>
        /// True if control is enabled, false if disabled
        /// </summary>
        public bool IsChecked
        {
            get
            {
                // Only a proposed value of 1 reads as checked. Any other value shows unchecked.
                return tuningControl.ProposedValue.Value.Equals(1);
            }
            set
            {
                // Send proposal with the new value
                ProposeValue(value);
            }
        }

        // Setup the Attached DependencyProperty
        #region ButtonHandlerProperty

        /// <summary>
        /// Attached property for binding a reset button to an event handler
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
            DependencyProperty.RegisterAttached(
                "ButtonHandler",
                typeof(bool),
                typeof(CheckboxControlViewModel),
                new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        // This will be handing the button click event from UI
        public void ButtonClick(string propertyName)
        {
            // Check which button clicked event this is from UI
            switch (propertyName)
            {
                case ButtonNames.Undo:
                    DiscardChanges();
                    break;
            }
        }

        #endregion

        // Undo the proposal changes if any
        protected override void DiscardChanges()
        {
            // Undo re-proposes the active value with ClipboardInvalidate, so the control's
            // proposal matches its active value again.
            tuningManager.ProposeChange(tuningControl, tuningControl.ActiveValue, TuningOperation.ClipboardInvalidate);

        }

        // Propose the value to XTU 3.0
        private void ProposeValue(bool value)
        {
            // Default this to false/disabled
            TuningValue proposal = offValue;

            if (value)
            {
                // Override with the true/enabled value
                proposal = onValue;
            }

            bool result = tuningManager.ProposeChange(tuningControl, proposal, TuningOperation.ClipboardAdd);
            Logging.LogInfo($"Propose Change called for Control Id: {tuningControl.Id} Value: {proposal.Value.ToString(CultureInfo.InvariantCulture)}");
        }

        private void OnUpdateValues(object sender, EventArgs e)
        {
            // A control counts as modified while its proposal differs from its active value.
            IsModified = tuningControl.ProposedValue != tuningControl.ActiveValue;

            NotifyPropertyChanged(nameof(IsModified));

            UndoTag = new ButtonTag() { PropertyName = ButtonNames.Undo, ViewModel = this };

            DisplayProposedValue = tuningControl.ProposedValue.Display;
            DisplayActiveValue = tuningControl.ActiveValue.Display;

            NotifyPropertyChanged(nameof(DisplayActiveValue));
            NotifyPropertyChanged(nameof(DisplayProposedValue));
            NotifyPropertyChanged(nameof(IsChecked));
        }
    }
}
