using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Intel.Overclocking.SDK.Profile;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// ViewModel supporting a tuning control with three radio buttons with
    /// image and bool values of 1, 2, or 3 uses by some controls
    /// </summary>
    public class ThreeWayToggleControlViewModel : ManualControlViewModelBase, IButtonViewModel, IRadioButtonViewModelHandler
    {
        /// <summary>
        /// The dependency property used for adding RadioButton commands via custom attached properties
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached(
            "ButtonHandler",
            typeof(bool),
            typeof(ThreeWayToggleControlViewModel),
            new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// The dependency property used for adding RadioButton commands via custom attached properties
        /// </summary>
        public static readonly DependencyProperty RadioButtonHandlerProperty = DependencyProperty.RegisterAttached(
            "RadioButtonHandler",
            typeof(bool),
            typeof(ThreeWayToggleControlViewModel),
            new UIPropertyMetadata(false, RadioButtonViewModelHandler.Callback));

        /// <summary>
        /// Receives every proposal from this view model. The constructor asserts it is not null.
        /// </summary>
        private IManualTuningManager tuningManager;

        /// <summary>
        /// These are filled by RadioButtonLoaded as XAML loads each button and stay null until
        /// then. UpdateSelectedOption only pushes IsChecked once all three are set.
        /// </summary>
        private RadioButton option1Control;
        private RadioButton option2Control;
        private RadioButton option3Control;

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreeWayToggleControlViewModel"/> class.
        /// </summary>
        /// <param name="ctrl">The underlying tuning control</param>
        public ThreeWayToggleControlViewModel(TuningControl ctrl)
            : this(ctrl, IoC.Resolve<IManualTuningManager>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreeWayToggleControlViewModel"/> class.
        /// </summary>
        /// <param name="ctrl">The underlying tuning control</param>
        /// <param name="tuningManager">Instance of <see cref="IManualTuningManager"/></param>
        public ThreeWayToggleControlViewModel(TuningControl ctrl, IManualTuningManager tuningManager)
        {
            // Each id includes the control id, so several instances on one page keep distinct
            // automation ids.
            this.Option1AutomationId = "Option1:" + ctrl.Id;
            this.Option2AutomationId = "Option2:" + ctrl.Id;
            this.Option3AutomationId = "Option3:" + ctrl.Id;
            this.DiscardAutomationId = "TuningDiscard:" + ctrl.Id;
            this.RestartIconAutomationId = StringHelpers.FormatNeutral("TuningRestart:{0}", ctrl.Id);
            this.InfoIconAutomationId = StringHelpers.FormatNeutral("TuningInfo:{0}", ctrl.Id);

            Contract.Assert(tuningManager != null, "tuningManager must not be null");
            this.tuningManager = tuningManager;

            // The "1", "2" and "3" names must match the cases in RadioButtonLoaded and
            // UpdateRadioChecked, which map them to PossibleValues[0..2].
            this.Option1Tag = new RadioButtonTag { PropertyName = "1", ViewModel = this };
            this.Option2Tag = new RadioButtonTag { PropertyName = "2", ViewModel = this };
            this.Option3Tag = new RadioButtonTag { PropertyName = "3", ViewModel = this };

            // PossibleValues is indexed 0 to 2 throughout this class, so exactly three entries are
            // expected.
            Contract.Assert(ctrl.PossibleValues.Count == 3, "VoltageModeControlModel expects 3 supported values to exist");
            this.IsControlEnabled = ctrl.IsEnabled;

            this.Option1Label = ctrl.PossibleValues[0].Display;
            this.Option2Label = ctrl.PossibleValues[1].Display;
            this.Option3Label = ctrl.PossibleValues[2].Display;
            this.DisplayDefaultValue = ctrl.DefaultValue.Display;
            this.DisplayActiveValue = ctrl.ActiveValue.Display;
            this.DisplayProposedValue = ctrl.ProposedValue.Display;
            this.RebootRequired = ctrl.IsRebootRequired;

            // Base stuff
            this.tuningControl = ctrl;
            this.ControlType = ctrl.ControlType;
            this.DisplayName = ctrl.Name;
            this.Description = ctrl.Description;
            this.IsControlEnabled = ctrl.IsEnabled;
            this.IsLockedPart = ctrl.IsLockedPart;
            // This must follow the tuningControl assignment because it reads ProposedValue and
            // PossibleValues. No radio button is loaded yet, so only the Selected flags change
            // here.
            this.UpdateSelectedOption();

            // Hook up events
            tuningControl.OnUpdateValues += this.OnUpdateValues;

            // Tags
            this.DiscardTag = new ButtonTag { PropertyName = "Discard", ViewModel = this };

            // This assignment is the one that stands, replacing those above: a locked part
            // disables the control even when it is enabled.
            this.IsControlEnabled = ctrl.IsEnabled && !ctrl.IsLockedPart;
            // IsModified starts true when the proposal differs from the active value, e.g. after a
            // proposal made elsewhere.
            this.IsModified = !ctrl.ActiveValue.Value.Equals(ctrl.ProposedValue.Value);
        }

        /// <summary>
        /// Gets or sets the xaml automationid attribute for restart icon
        /// </summary>
        public string RestartIconAutomationId { get; set; }

        /// <summary>
        /// Gets or sets the xaml automationid attribute for info icon
        /// </summary>
        public string InfoIconAutomationId { get; set; }

        /// <summary>
        /// Gets the xaml automationid attribute for discard button
        /// </summary>
        public string DiscardAutomationId { get; private set; }

        /// <summary>
        /// Gets the xaml automationid attribute for radio button1
        /// </summary>
        public string Option1AutomationId { get; private set; }

        /// <summary>
        /// Gets the xaml automationid attribute for radio button2
        /// </summary>
        public string Option2AutomationId { get; private set; }

        /// <summary>
        /// Gets the xaml automationid attribute for radio button3
        /// </summary>
        public string Option3AutomationId { get; private set; }

        /// <summary>
        /// Gets or sets the label text for the first option
        /// </summary>
        public string Option1Label { get; set; }

        /// <summary>
        /// Gets or sets the label text for the second option
        /// </summary>
        public string Option2Label { get; set; }

        /// <summary>
        /// Gets or sets the label text for the third option
        /// </summary>
        public string Option3Label { get; set; }

        /// <summary>
        /// Gets or sets the tag for the first option
        /// </summary>
        public RadioButtonTag Option1Tag { get; set; }

        /// <summary>
        /// Gets or sets the tag for the second option
        /// </summary>
        public RadioButtonTag Option2Tag { get; set; }

        /// <summary>
        /// Gets or sets the tag for the third option
        /// </summary>
        public RadioButtonTag Option3Tag { get; set; }

        /// <summary>
        /// Gets the tag for the discard button
        /// </summary>
        public ButtonTag DiscardTag { get; private set; }

        /// <summary>
        /// Gets or sets the selection status for the first option
        /// </summary>
        public bool Option1Selected { get; set; }

        /// <summary>
        /// Gets or sets the selection status for the second option
        /// </summary>
        public bool Option2Selected { get; set; }

        /// <summary>
        /// Gets or sets the selection status for the third option
        /// </summary>
        public bool Option3Selected { get; set; }

        /// <summary>
        /// Gets the <see cref="RadioButtonHandlerProperty"/> for this dependency object
        /// </summary>
        /// <param name="obj">Dependency object from XAML</param>
        /// <returns>Has <see cref="RadioButtonHandlerProperty"/> been set</returns>
        public static bool GetRadioButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(RadioButtonHandlerProperty);
        }

        /// <summary>
        /// Sets the <see cref="RadioButtonHandlerProperty"/> for this dependency object
        /// </summary>
        /// <param name="obj">Dependency object from XAML</param>
        /// <param name="value">Has <see cref="RadioButtonHandlerProperty"/> been set</param>
        public static void SetRadioButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(RadioButtonHandlerProperty, value);
        }

        /// <summary>
        /// Gets the <see cref="ButtonHandlerProperty"/> for this dependency object
        /// </summary>
        /// <param name="obj">Dependency object from XAML</param>
        /// <returns>Has <see cref="ButtonHandlerProperty"/> been set</returns>
        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        /// <summary>
        /// Sets the <see cref="ButtonHandlerProperty"/> for this dependency object
        /// </summary>
        /// <param name="obj">Dependency object from XAML</param>
        /// <param name="value">Has <see cref="ButtonHandlerProperty"/> been set</param>
        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Button click event handler for discard button.
        /// </summary>
        /// <param name="propertyName">Button Name</param>
        public void ButtonClick(string propertyName)
        {
            // Only "Discard" is handled; any other name is ignored.
            switch (propertyName)
            {
                case "Discard":
                    this.Discard();
                    break;
            }
        }

        /// <summary>
        /// Handle populating RadioButton controls from XAML
        /// </summary>
        /// <param name="propertyName">Radio Button Name</param>
        /// <param name="ctrl">Radio Button Control</param>
        public void RadioButtonLoaded(string propertyName, RadioButton ctrl)
        {
            // An unknown name is ignored and leaves every stored button unchanged.
            switch (propertyName)
            {
                case "1":
                    option1Control = ctrl;
                    break;

                case "2":
                    option2Control = ctrl;
                    break;

                case "3":
                    option3Control = ctrl;
                    break;
            }
        }

        /// <summary>
        /// Update ProposedValue when checked events occur
        /// </summary>
        /// <param name="propertyName">Radio Button Name</param>
        /// <param name="isChecked">Radio Button is checked?</param>
        /// <remarks>Only when checked so not called twice</remarks>
        public void UpdateRadioChecked(string propertyName, bool isChecked)
        {
            // Checking one radio button also unchecks another, so false events are dropped to
            // propose once per click.
            if (!isChecked)
            {
                return;
            }

            // A name other than "1" to "3" leaves 0 here.
            int value = 0;
            switch (propertyName)
            {
                case "1":
                    value = (int)this.tuningControl.PossibleValues[0].Value;
                    break;

                case "2":
                    value = (int)this.tuningControl.PossibleValues[1].Value;
                    break;

                case "3":
                    value = (int)this.tuningControl.PossibleValues[2].Value;
                    break;
            }

            // Nothing is proposed when the checked option already matches the proposal, e.g. when
            // UpdateSelectedOption sets IsChecked to mirror the model.
            if (!this.tuningControl.ProposedValue.Value.Equals(value))
            {
                // When no possible value matches, a new default TuningValue is the one proposed.
                TuningValue newValue = new TuningValue();
                foreach (TuningValue v in this.tuningControl.PossibleValues)
                {
                    if (v.Value.Equals(value))
                    {
                        newValue = v;
                        break;
                    }
                }

                this.tuningManager.ProposeChange(tuningControl, newValue, TuningOperation.ChangeValue);
            }
        }

        /// <summary>
        /// Just calls discard to restore ProposedValue back to ActiveValue
        /// </summary>
        protected override void DiscardChanges()
        {
            // The proposal returns to ActiveValue with MarkItemForDiscard rather than ChangeValue.
            this.tuningManager.ProposeChange(this.tuningControl, tuningControl.ActiveValue, TuningOperation.MarkItemForDiscard);
        }

        /// <summary>
        /// Update the Radio buttons based on the current values
        /// </summary>
        /// <remarks>
        /// the reason for not just allowing databinding it cause the various flavors
        /// of xaml may not support all the necessary functionality to allow databinding
        /// a more full-featured radio button as used on desktop to be supported on
        /// Windows IoT and phone targeted threads where some controls like radio buttons
        /// may require that all controls are supported on that platform.
        /// </remarks>
        [SuppressMessage(
            "Microsoft.Portability",
            "CA1903:UseOnlyApiFromTargetedFramework",
            MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])",
            Justification = "Bad SCA match")]
        private void UpdateSelectedOption()
        {
            // All three are cleared first so that exactly one flag ends up true.
            this.Option1Selected = false;
            this.Option2Selected = false;
            this.Option3Selected = false;

            // Any proposed value other than the first two selects option 3, including one that
            // equals none of the three.
            if (tuningControl.ProposedValue == tuningControl.PossibleValues[0])
            {
                this.Option1Selected = true;
            }
            else if (tuningControl.ProposedValue == tuningControl.PossibleValues[1])
            {
                this.Option2Selected = true;
            }
            else
            {
                this.Option3Selected = true;
            }

            // dispatch the call because it can be called from a nonuser interface thread
            // which will throw an unhandled cross-thread exception.
            if (this.option1Control != null && this.option2Control != null && this.option3Control != null)
            {
                // Each lambda reads its Selected flag when the dispatcher runs it, not when it is
                // queued.
                this.option1Control.Dispatcher.BeginInvoke(new ThreadStart(() => { this.option1Control.IsChecked = this.Option1Selected; }));
                this.option2Control.Dispatcher.BeginInvoke(new ThreadStart(() => { this.option2Control.IsChecked = this.Option2Selected; }));
                this.option3Control.Dispatcher.BeginInvoke(new ThreadStart(() => { this.option3Control.IsChecked = this.Option3Selected; }));
            }
        }

        /// <summary>
        /// Handle changes in modified status
        /// </summary>
        /// <param name="sender">Who sent the event</param>
        /// <param name="e">Event arguments</param>
        private void OnUpdateValues(object sender, EventArgs e)
        {
            // This handler may run off the UI thread; UpdateSelectedOption dispatches the button
            // updates.
            this.IsModified = tuningControl.ProposedValue != tuningControl.ActiveValue;
            this.UpdateSelectedOption();
            this.NotifyPropertyChanged("IsModified");

            if (tuningControl.IsEnabled != this.IsControlEnabled)
            {
                this.IsControlEnabled = tuningControl.IsEnabled;
                this.NotifyPropertyChanged("IsControlEnabled");
            }

            // The final state also accounts for a locked part and is notified at the end
            // regardless of the check above.
            this.IsControlEnabled = tuningControl.IsEnabled && !tuningControl.IsLockedPart;
            this.DisplayProposedValue = tuningControl.ProposedValue.Display;
            this.DisplayActiveValue = tuningControl.ActiveValue.Display;
            this.NotifyPropertyChanged("DisplayActiveValue");
            this.NotifyPropertyChanged("DisplayProposedValue");
            this.NotifyPropertyChanged("IsControlEnabled");
        }

        /// <summary>
        /// Discard our changes to reset ProposedValue back to ActiveValue
        /// </summary>
        private void Discard()
        {
            // This is the same discard proposal as DiscardChanges, reached through the Discard
            // button tag.
            Contract.Assert(tuningControl.PossibleValues.Count == 3, "tuningControl.PossibleValues.Count must be 3");
            this.tuningManager.ProposeChange(tuningControl, tuningControl.ActiveValue, TuningOperation.MarkItemForDiscard);
        }
    }
}
