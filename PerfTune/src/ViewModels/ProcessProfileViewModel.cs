/*
 * View model for one row in a list of per-process profile assignments. Each row holds a process
 * name, the profile names to use on AC and on battery power, and enabled and edit-mode state.
 * Buttons, combo boxes and the checkbox in the view carry tag objects that name this instance and
 * a string key; the shared handler classes use those tags to call ButtonClick, UpdateValue or
 * UpdateCheck with that key. Edits stay local until Save or Cancel. Deleting, saving and enabling
 * are reported through events keyed by ProcessName, and the choices for the combo boxes come from
 * the parent view model.
 */
using System.Collections.Generic;
using System.Windows;
using PerfTune.ViewModelHelpers;
using Intel.Overclocking.SDK.Profile;
using PerfTuneCommon;

namespace PerfTune.ViewModels
{
    public class ProcessProfileViewModel : ViewModelBase<ProcessProfileViewModel>, IButtonViewModel, IComboBoxViewModelHandler, ICheckBoxViewModel
    {

        /// <summary>
        /// When one of these attached bools changes on an element, the change callback of the
        /// matching handler class runs. The default is false, so setting it to true in markup
        /// triggers the callback.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(ProcessProfileViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));
        public static readonly DependencyProperty ComboHandlerProperty = DependencyProperty.RegisterAttached("ComboHandler", typeof(bool), typeof(ProcessProfileViewModel), new UIPropertyMetadata(false, ComboBoxViewModelHandler.Callback));
        public static readonly DependencyProperty CheckboxHandlerProperty = DependencyProperty.RegisterAttached("CheckboxHandler", typeof(bool), typeof(ProcessProfileViewModel), new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised with no subscribers and
        /// the null checks below always pass.
        /// </summary>
        public event RemoveProcessProfileHandler OnProcessProfileDeleted = delegate { };

        public event UpdateProcessProfileHandler OnProcessProfileUpdated = delegate { };

        public event EnableProcessProfileHandler OnProcessProfileEnabled = delegate { };

        private string profileName = string.Empty;
        private string processName = string.Empty;
        private string acProfileName = string.Empty;
        private string batteryProfileName = string.Empty;
        private bool isActive = false;
        private bool isEnabled = false;
        private bool inEditMode = false;
        /// <summary>
        /// ButtonClick saves these on EditProfile and restores them on CancelChanges. They start
        /// empty, so cancelling without an earlier edit sets both profile names to empty strings.
        /// </summary>
        private string previousAcProfileName = string.Empty;
        private string previousBatteryProfileName = string.Empty;
        
        public ProcessProfileViewModel()
        {
            // These string keys are the ones ButtonClick, UpdateValue and UpdateCheck switch on;
            // renaming one side without the other makes the control do nothing.
            EditButton = new ButtonTag() { PropertyName = "EditProfile", ViewModel = this };
            RemoveButton = new ButtonTag() { PropertyName = "RemoveProfile", ViewModel = this };
            SaveButton = new ButtonTag() { PropertyName = "SaveChanges", ViewModel = this };
            CancelButton = new ButtonTag() { PropertyName = "CancelChanges", ViewModel = this };
            ACComboBox = new ComboBoxChangedTag() { PropertyName = "ACProfileList", ViewModel = this };
            BatteryComboBox = new ComboBoxChangedTag() { PropertyName = "BatteryProfileList", ViewModel = this };
            ProfileCheckbox = new CheckBoxTag() { Property = "ProfileCheckbox", ViewModel = this };
        }

        /// <summary>
        /// ApplicationName falls back to the process name when the profile has none, so the
        /// automation ids below still carry a name. ProfileList needs the parent that is set here.
        /// </summary>
        public ProcessProfileViewModel(MidnightCanyonViewModel parent, ProcessProfilePair profile)
            : this()
        {
            Parent = parent;
            ApplicationName = string.IsNullOrEmpty(profile.ApplicationName) ? profile.ProcessName : profile.ApplicationName;
            ProcessName = profile.ProcessName;
            ACProfileName = profile.ACProfileName;
            BatteryProfileName = profile.BatteryProfileName;
            IsEnabled = profile.Enabled;
        }

        public ButtonTag RemoveButton { get; private set; }
        public ButtonTag EditButton { get; private set; }
        public ButtonTag SaveButton { get; private set; }
        public ButtonTag CancelButton { get; private set; }
        public ComboBoxChangedTag ACComboBox { get; private set; }
        public ComboBoxChangedTag BatteryComboBox { get; private set; }
        public CheckBoxTag ProfileCheckbox { get; private set; }

        public string ACProfileName
        {
            get { return acProfileName; }
            set
            {
                acProfileName = value;
                NotifyPropertyChanged((p) => p.ACProfileName);
            }
        }
        public string BatteryProfileName
        {
            get { return batteryProfileName; }
            set
            {
                batteryProfileName = value;
                NotifyPropertyChanged((p) => p.BatteryProfileName);
            }
        }
        public string ProcessName
        {
            get { return processName; }
            set
            {
                processName = value;
                NotifyPropertyChanged((p) => p.ProcessName);
            }
        }
        /// <summary>
        /// A plain auto-property with no notification, so changing it after binding does not
        /// refresh the view or the automation ids.
        /// </summary>
        public string ApplicationName { get; set; }
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                NotifyPropertyChanged((p) => p.IsEnabled);
            }
        }
        public bool IsActive
        {
            get { return isActive; }
            set
            {
                isActive = value;
                NotifyPropertyChanged((p) => p.IsActive);
            }
        }

        public bool InEditMode
        {
            get { return inEditMode; }
            set
            {
                inEditMode = value;
                NotifyPropertyChanged((p) => p.InEditMode);
            }
        }

        public MidnightCanyonViewModel Parent { get; set; }
        /// <summary>
        /// Needs Parent to be set; the parameterless constructor leaves it null.
        /// </summary>
        public IList<string> ProfileList { get { return Parent.ProfileList; } }

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        public static void SetComboHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ComboHandlerProperty, value);
        }
        public static bool GetComboHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ComboHandlerProperty);
        }
        
        public static void SetCheckboxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(CheckboxHandlerProperty, value);
        }

        public static bool GetCheckboxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(CheckboxHandlerProperty);
        }

        /// <summary>
        /// EditProfile saves the two profile names and enters edit mode. While editing, combo
        /// changes write straight into ACProfileName and BatteryProfileName. SaveChanges reports
        /// the current values and leaves edit mode, and CancelChanges restores the saved names.
        /// Unknown keys are ignored.
        /// </summary>
        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                case "RemoveProfile":
                    if (OnProcessProfileDeleted != null)
                    {
                        OnProcessProfileDeleted(this.ProcessName);
                    }
                    break;
                case "EditProfile":
                    previousAcProfileName = ACProfileName;
                    previousBatteryProfileName = BatteryProfileName;
                    InEditMode = true;
                    break;
                case "SaveChanges":
                    if (OnProcessProfileUpdated != null)
                    {
                        // Subscribers get the process name as the key plus the names now held,
                        // which are the combo-box choices made since the edit began.
                        OnProcessProfileUpdated(this.ProcessName, this.ACProfileName, this.BatteryProfileName);
                    }
                    InEditMode = false;
                    break;
                case "CancelChanges":
                    ACProfileName = previousAcProfileName;
                    BatteryProfileName = previousBatteryProfileName;
                    InEditMode = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Copies the selected text straight into the matching profile name, which raises a
        /// notification; the earlier value survives only in the edit snapshot.
        /// </summary>
        public void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex)
        {
            switch (propertyName)
            {
                case "ACProfileList":
                    this.ACProfileName = selectedValue;
                    break;
                case "BatteryProfileList":
                    this.BatteryProfileName = selectedValue;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets the local flag before raising the event, so a subscriber that reads IsEnabled sees
        /// the new state.
        /// </summary>
        public void UpdateCheck(string propertyName, bool isChecked)
        {
            if (propertyName == "ProfileCheckbox" && OnProcessProfileEnabled != null ) 
            { 
                this.IsEnabled = isChecked;
                OnProcessProfileEnabled(this.ProcessName, isChecked);
            }
        }

        /// <summary>
        /// The list lives on the parent, so this class gets no notice when it changes. Call this
        /// after such a change so bindings read ProfileList again.
        /// </summary>
        public void ProfileListUpdated()
        {
            NotifyPropertyChanged((p) => p.ProfileList);
        }

        /// <summary>
        /// Ids are built from ApplicationName; for example, an application named Game gives
        /// "AppEditId:Game". Two rows with the same name therefore share ids.
        /// </summary>
        public string AppEditAutomationId
        {
            get { return "AppEditId:" + ApplicationName; }
        }

        public string AppDeleteAutomationId
        {
            get { return "AppDeleteId:" + ApplicationName; }
        }

        public string AppConfirmEditAutomationId
        {
            get { return "AppConfirmEditId:" + ApplicationName; }
        }
        public string AppCancelEditAutomationId
        {
            get { return "AppCancelEditId:" + ApplicationName; }
        }
    }
}
