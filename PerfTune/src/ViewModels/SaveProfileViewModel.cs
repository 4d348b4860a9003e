/*
 * Wraps one tuning profile as a selectable button in the save dialog's list, exposing its id, its
 * name and an automation id built from that name. ButtonClick raises OnItemSelected with the
 * profile id so the owning dialog can decide which item to mark. IsSelected announces each change
 * for the view.
 */
using Intel.Overclocking.SDK.Profile;
using PerfTune.ViewModelHelpers;
using PerfTune.Views;
using PerfTuneCommon;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace PerfTune.ViewModels
{
    public class SaveProfileViewModel : ViewModelBase<SaveProfileViewModel>, IButtonViewModel
    {
        #region Member Variables
        private XtuTuningProfile xtuTuningProfile;
        private bool isSelected = false;
        /// <summary>
        /// Attached bool, false by default, whose value changes are handed to
        /// ButtonViewModelHandler.Callback.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
             DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(SaveProfileViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        #endregion

        public SaveProfileViewModel(XtuTuningProfile profile)
        {
            // Values are copied once; later changes to the profile are not reflected in these
            // properties.
            this.xtuTuningProfile = profile;
            this.Id = profile.ProfileId;
            this.DisplayName = profile.ProfileName;
            this.ProfileAutomationId = StringHelpers.FormatNeutral("ProfileButton:{0}", profile.ProfileName);
            ButtonTag = new ButtonTag { PropertyName = "Button", ViewModel = this };
        }
        public event SelectedHandler OnItemSelected;

        #region View Model Members
        public bool IsSelected
        {
            get { return isSelected; }
            set { isSelected = value; NotifyPropertyChanged(p => p.IsSelected); }
        }

        public ButtonTag ButtonTag { get; private set; }
        public string ProfileAutomationId { get; private set; }
        public string DisplayName { get; private set; }
        public string Id { get; private set; }


        #endregion

        #region DependencyProperties

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }
        #endregion

        #region Event Handling Methods
        public void ButtonClick(string propertyName)
        {
            // propertyName is ignored. With no subscriber, nothing happens.
            OnItemSelected?.Invoke(this, Id);
        }
        #endregion
    }
}
