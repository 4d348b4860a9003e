namespace PerfTune.ViewModels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using BravaRex.Common;
    using Interfaces;
    using Intel.Overclocking.SDK.Profile;
    using IntelOverclockingSDK.Common;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;
    using ViewModelHelpers;

    /// <summary>
    /// On/Off tuning control view model
    /// </summary>
	public class OnOffControlViewModel : ManualControlViewModelBase, IButtonViewModel, IRadioButtonViewModelHandler, IToggleControlViewModel
	{
        /// <summary>
        /// Registers a callback for Button handling
        /// </summary>
		public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached(
			"ButtonHandler",
			typeof(bool),
			typeof(OnOffControlViewModel),
			new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// Registers a callback for RadioButton handling
        /// </summary>
		public static readonly DependencyProperty RadioButtonHandlerProperty = DependencyProperty.RegisterAttached(
			"RadioButtonHandler",
			typeof(bool),
			typeof(OnOffControlViewModel),
			new UIPropertyMetadata(false, RadioButtonViewModelHandler.Callback));

        /// <summary>
        /// Registers a callback for CheckBox handling
        /// </summary>
        public static readonly DependencyProperty ToggleHandlerProperty = DependencyProperty.RegisterAttached(
            "ToggleHandler",
            typeof(bool),
            typeof(OnOffControlViewModel),
            new UIPropertyMetadata(false, ToggleControlViewModelHandler.Callback));

        /// <summary>
        /// This is the manual tuning manager that will be called when the user changes the option
        /// </summary>
        private IManualTuningManager tuningManager;

        /// <summary>
        /// Radio button control
        /// </summary>
        private RadioButton option1Control = null;

        /// <summary>
        /// Radio button control
        /// </summary>
        private RadioButton option2Control = null;

        /// <summary>
        /// Initializes a new instance of the OnOffControlViewModel class with specified arguments
        /// </summary>
        /// <param name="ctrl">Tuning control</param>
        /// <param name="tuningManager">Tuning manager to initialize the control viewmodel with</param>
        public OnOffControlViewModel(TuningControl ctrl, IManualTuningManager tuningManager = null)
            : base(ctrl)
        {
            // A caller may omit the manager, in which case it is resolved from the IoC container.
            // The assert below then requires that resolution to succeed.
            if (tuningManager == null)
            {
                tuningManager = IoC.Resolve<IManualTuningManager>();
            }

			Option1AutomationId = "Option1:" + ctrl.Id;
			Option2AutomationId = "Option2:" + ctrl.Id;
			this.DiscardAutomationId = "TuningDiscard:" + ctrl.Id;
			this.RestartIconAutomationId = StringHelpers.FormatNeutral("TuningRestart:{0}", ctrl.Id);
			this.InfoIconAutomationId = StringHelpers.FormatNeutral("TuningInfo:{0}", ctrl.Id);
			this.UndervoltIconAutomationId = StringHelpers.FormatNeutral("TuningUndervolt:{0}", ctrl.Id);

            Contract.Assert(tuningManager != null, "tuningManager must not be null");

            this.tuningManager = tuningManager;

            // The PropertyName values "1" and "2" must match the switch cases in RadioButtonLoaded
            // and UpdateRadioChecked. Any other name is not tied to a PossibleValues entry.
            this.Option1Tag = new RadioButtonTag { PropertyName = "1", ViewModel = this };
            this.Option2Tag = new RadioButtonTag { PropertyName = "2", ViewModel = this };

            // Only the first two possible values get a radio button. With three values, a proposed
            // value equal to the third leaves both options unselected.
            Contract.Assert(ctrl.PossibleValues.Count == 2 || ctrl.PossibleValues.Count == 3, "OnOffControlModel expects 2 or 3 supported values to exist");

            this.IsControlEnabled = ctrl.IsEnabled;

            this.Option1Label = ctrl.PossibleValues[0].Display;
            this.Option2Label = ctrl.PossibleValues[1].Display;

            // Checked state is derived from the numeric proposed value (0 or 1), not from the
            // order of PossibleValues.
            this.SetRadioButton(ctrl);

            this.DisplayDefaultValue = ctrl.DefaultValue.Display;
            this.DisplayActiveValue = ctrl.ActiveValue.Display;
            this.DisplayProposedValue = ctrl.ProposedValue.Display;

			this.RebootRequired = ctrl.IsRebootRequired;
			this.IsUndervoltProtected = ctrl.IsUndervoltProtected;

            this.tuningControl = ctrl;
            this.ControlType = ctrl.ControlType;
            this.DisplayName = ctrl.Name;
            this.Description = ctrl.Description;
            this.IsControlEnabled = ctrl.IsEnabled;
            this.IsLockedPart = ctrl.IsLockedPart;

            // The radio button controls have not reported loading yet, so this only sets the
            // Selected flags and queues no dispatcher work.
            this.UpdateSelectedOption();
            // The subscription is removed in Dispose. Without that, the tuning control keeps this
            // view model alive.
            this.tuningControl.OnUpdateValues += this.OnUpdateValues;

			this.DiscardTag = new ButtonTag { PropertyName = "Discard", ViewModel = this };

			// This final assignment overrides the earlier ones. A locked part keeps the control
			// disabled even when the control itself is enabled.
			this.IsControlEnabled = ctrl.IsEnabled && !ctrl.IsLockedPart;
			// Compares the decimal values, so distinct value objects holding the same number do
			// not count as a modification.
			this.IsModified = !ctrl.ActiveValue.Value.Equals(ctrl.ProposedValue.Value);
        }

        /// <summary>
        /// Gets or sets the automation id of the restart icon
        /// </summary>
	    public string RestartIconAutomationId { get; set; }

        /// <summary>
        /// Gets or sets the automation id of the info icon
        /// </summary>
	    public string InfoIconAutomationId { get; set; }

        /// <summary>
        /// Gets or sets the automation id of the undervolt icon
        /// </summary>
	    public string UndervoltIconAutomationId { get; set; }

        /// <summary>
        /// Gets automation id for the "discard" button
        /// </summary>
	    public string DiscardAutomationId { get; private set; }

        /// <summary>
        /// Gets the automation id for the first option's radio button
        /// </summary>
	    public string Option1AutomationId { get; private set; }

        /// <summary>
        /// Gets the automation id for the second option's radio button
        /// </summary>
		public string Option2AutomationId { get; private set; }

        /// <summary>
        /// Gets or sets the label of the first option
        /// </summary>
		public string Option1Label { get; set; }

        /// <summary>
        /// Gets or sets the label of the second option
        /// </summary>
		public string Option2Label { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether the first option is checked
        /// </summary>
		public bool Option1Checked { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether the second option is checked
        /// </summary>
		public bool Option2Checked { get; set; }

        /// <summary>
        /// Gets or sets tag object for the first radio button
        /// </summary>
        public RadioButtonTag Option1Tag { get; set; }

        /// <summary>
        /// Gets or sets tag object for the second radio button
        /// </summary>
        public RadioButtonTag Option2Tag { get; set; }

        /// <summary>
        /// Gets tag for the "discard" button
        /// </summary>
        public ButtonTag DiscardTag { get; private set; }

        /// <summary>
        /// Gets or sets alternate name of the control
        /// </summary>
        public string AltName { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether the first option is the selected one
        /// </summary>
		public bool Option1Selected { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether the second option is the selected one
        /// </summary>
		public bool Option2Selected { get; set; }

        /// <summary>
        /// Queries if the providen dependency property callback is enabled for processing radio button activity
        /// </summary>
        /// <param name="obj">Dependency property to query value for</param>
        /// <returns>True for activated, false for deactivated</returns>
        public static bool GetRadioButtonHandler(DependencyObject obj)
        {
            // Each attached property defaults to false. Its handler callback runs when the value
            // changes on an element.
            return (bool)obj.GetValue(RadioButtonHandlerProperty);
        }

        /// <summary>
        /// Activates the providen dependency property for processing radio button activity
        /// </summary>
        /// <param name="obj">Dependency property to activate</param>
        /// <param name="value">Value to activate with</param>
        public static void SetRadioButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(RadioButtonHandlerProperty, value);
        }

        /// <summary>
        /// Queries if the providen dependency property callback is enabled for processing toggle activity
        /// </summary>
        /// <param name="obj">Dependency property to query value for</param>
        /// <returns>True for activated, false for deactivated</returns>
        public static bool GetToggleHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ToggleHandlerProperty);
        }

        /// <summary>
        /// Activates the providen dependency property for processing toggle activity
        /// </summary>
        /// <param name="obj">Dependency property to activate</param>
        /// <param name="value">Value to activate with</param>
        public static void SetToggleHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ToggleHandlerProperty, value);
        }

        /// <summary>
        /// Queries if the providen dependency property callback is enabled for processing button activity
        /// </summary>
        /// <param name="obj">Dependency property to query value for</param>
        /// <returns>True for activated, false for deactivated</returns>
        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        /// <summary>
        /// Activates the providen dependency property for processing button activity
        /// </summary>
        /// <param name="obj">Dependency property to activate</param>
        /// <param name="value">Value to activate with</param>
        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Perform action for a specific clicked button
        /// </summary>
        /// <param name="propertyName">Name of the button taht was clicked</param>
        public void ButtonClick(string propertyName)
        {
            // Only "Discard", the name carried by DiscardTag, has an action. Other names are
            // ignored.
            switch (propertyName)
            {
                case "Discard":
                    this.Discard();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Called for radio buttons when they are loaded. Emulates a property change notify.
        /// We need to set this when loaded so we can update the check without the UI needing updating
        /// </summary>
        /// <param name="propertyName">The name of the radio button control being loaded</param>
        /// <param name="ctrl">Button by itself</param>
        public void RadioButtonLoaded(string propertyName, RadioButton ctrl)
        {
            // The stored controls let UpdateSelectedOption push IsChecked back to the UI. Until
            // both are stored, that push is skipped.
            switch (propertyName)
            {
                case "1":
                    this.option1Control = ctrl;
                    break;

                case "2":
                    this.option2Control = ctrl;
                    break;
            }
        }

        /// <summary>
        /// Updates the check status on a radio viewmodel. Does not update the UI.
        /// There is a separate property and delegate from xaml to IsChecked.
        /// It will be updated when RadioButtonLoaded is called.
        /// </summary>
        /// <param name="propertyName">The name of the radio control</param>
        /// <param name="isChecked">True if checked, otherwise false</param>
        public void UpdateRadioChecked(string propertyName, bool isChecked)
        {
            // We only care about checked, because an unchecked always has a checked counterpart
            if (!isChecked)
            {
                return;
            }

            // Maps the radio tag name to the PossibleValues entry at index 0 or 1.
            decimal selectedValue = default(decimal);
            switch (propertyName)
            {
                case "1":
                    selectedValue = this.tuningControl.PossibleValues[0].Value;
                    break;

                case "2":
                    selectedValue = this.tuningControl.PossibleValues[1].Value;
                    break;
            }

            // Skips the proposal when the option already matches the proposed value, such as when
            // a radio is checked during initial binding.
            if (!this.tuningControl.ProposedValue.Value.Equals(selectedValue)) // only notify on change
            {
                var values = this.tuningControl.PossibleValues;
                TuningValue selectedTuningValue = default(TuningValue);

				// Takes the first possible value whose Value matches. Entries sharing a Value
				// resolve to the earliest one.
				foreach (var tuningValue in values)
				{
					if (selectedValue.Equals(tuningValue.Value))
					{
						selectedTuningValue = tuningValue;
						break;
					}
				}

                // When the manager rejects the change, the flags are recomputed from the unchanged
                // proposed value. Once both controls are loaded, the radios are set back.
                if (!this.tuningManager.ProposeChange(this.tuningControl, selectedTuningValue, TuningOperation.Set))
                {
					this.UpdateSelectedOption();
                }
            }
        }

        /// <summary>
        /// This is called when an OneOffControl is clicked. This does not apply.
        /// We only set when a radio button is clicked.
        /// </summary>
        /// <param name="propertyname">Name of the control that was clicked</param>
        public void Click(string propertyname)
		{
			// Do nothing
		}

        /// <summary>
        /// Discard pending changes in the current control
        /// </summary>
        protected override void DiscardChanges()
        {
            // Proposes the active value with the RestoreDefault operation. This does not refresh
            // the radio flags itself, unlike Discard.
            this.tuningManager.ProposeChange(this.tuningControl, this.tuningControl.ActiveValue, TuningOperation.RestoreDefault);
        }

        /// <summary>
        /// Updates the selected option value
        /// </summary>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Bad SCA match")]
        private void UpdateSelectedOption()
        {
            this.Option1Selected = false;
            this.Option2Selected = false;

            // A proposed value matching neither of the first two entries leaves both flags false.
            if (this.tuningControl.ProposedValue == this.tuningControl.PossibleValues[0])
            {
                this.Option1Selected = true;
            }
            else if (this.tuningControl.ProposedValue == this.tuningControl.PossibleValues[1])
            {
                this.Option2Selected = true;
            }

            // Both controls must be loaded. BeginInvoke queues each IsChecked assignment on the
            // control's dispatcher, so it runs after the current handler returns. The lambda reads
            // the Selected flag when it executes, not when it is queued.
            if (this.option1Control != null && this.option2Control != null)
            {
                this.option1Control.Dispatcher.BeginInvoke(new ThreadStart(() => this.option1Control.IsChecked = this.Option1Selected));
                this.option2Control.Dispatcher.BeginInvoke(new ThreadStart(() => this.option2Control.IsChecked = this.Option2Selected));
            }
        }

        /// <summary>
        /// Called when a control gets updated because its PropertyChanged
        /// does not get called for ManualTuning controls (unless they are changed by the GUI)
        /// </summary>
        /// <param name="sender">Object that sent the event</param>
        /// <param name="e">Type of event, ignored</param>
        private void OnUpdateValues(object sender, EventArgs e)
        {
            // IsModified is raised unconditionally below, even when it did not change.
            this.IsModified = this.tuningControl.ProposedValue != this.tuningControl.ActiveValue;
            this.UpdateSelectedOption();

            this.NotifyPropertyChanged("IsModified");
            // This notification fires only when IsEnabled differs from the current value. The
            // locked-part rule applied after it is published by the unconditional notification
            // further down.
            if (this.tuningControl.IsEnabled != this.IsControlEnabled)
            {
                this.IsControlEnabled = this.tuningControl.IsEnabled;
                this.NotifyPropertyChanged("IsControlEnabled");
            }

            // This value includes the locked-part rule.
            this.IsControlEnabled = this.tuningControl.IsEnabled && !this.tuningControl.IsLockedPart;

            if (this.tuningControl.IsRebootRequired != this.RebootRequired)
            {
                this.RebootRequired = this.tuningControl.IsRebootRequired;
                this.NotifyPropertyChanged("RebootRequired");
            }

			// Raises Option1Checked and Option2Checked from the new proposed value.
			this.SetRadioButton(this.tuningControl);

			this.DisplayProposedValue = this.tuningControl.ProposedValue.Display;
			this.DisplayActiveValue = this.tuningControl.ActiveValue.Display;

			this.NotifyPropertyChanged("DisplayActiveValue");
			this.NotifyPropertyChanged("DisplayProposedValue");

			this.NotifyPropertyChanged("IsControlEnabled");

			this.Description = this.tuningControl.Description;
			this.NotifyPropertyChanged("Description");
        }

        /// <summary>
        /// Discards the current control
        /// </summary>
        private void Discard()
        {
			// Refreshes the radios immediately rather than waiting for OnUpdateValues.
			this.tuningManager.ProposeChange(this.tuningControl, this.tuningControl.ActiveValue, TuningOperation.RestoreDefault);
			this.SetRadioButton(this.tuningControl);
		}

        /// <summary>
        /// Sets the radio button according to the passed on tuning control
        /// </summary>
        /// <param name="ctrl">Tuning control to get the radio button content from</param>
        private void SetRadioButton(TuningControl ctrl)
		{
			//Determines if radio button got checked or not
			if (ctrl.ProposedValue.Value.Equals(decimal.Zero))
			{
				// A proposed value of 0 checks the first option. A value of 1 checks the second,
				// and any other value, including the undefined one, checks neither.
				Option1Checked = true;
				Option2Checked = false;
			}
			else if (ctrl.ProposedValue.Value.Equals(decimal.One))
			{
				Option1Checked = false;
				Option2Checked = true;
			}
			else if (ctrl.ProposedValue.Value.Equals(Constants.TuningControlUndefinedValue))
			{
				Option1Checked = false;
				Option2Checked = false;
			}
			else
			{
				Option1Checked = false;
				Option2Checked = false;
			}

			// Both notifications are always raised so the bound radios pick up the pair together.
			this.NotifyPropertyChanged("Option1Checked");
			this.NotifyPropertyChanged("Option2Checked");
		}

        /// <summary>
        /// Called when control is being destructued, allows to remove references
        /// </summary>
        public override void Dispose()
        {
            // A null control means there is nothing to unsubscribe. The handler is removed before
            // the base class disposes.
            var ctrl = this.tuningControl;
            if (ctrl != null)
            {
                this.tuningControl.OnUpdateValues -= this.OnUpdateValues;
            }

            base.Dispose();
        }
	}
}
