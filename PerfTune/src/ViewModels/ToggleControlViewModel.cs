/*
 * Backs one toggle button. A click checks it only when it is unchecked and OnChecked has a
 * subscriber, and SelectItem lets the owner set the state directly. Writes to IsChecked from the
 * view are ignored, and every click re-notifies so the view shows the stored state.
 */
namespace PerfTune.ViewModels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using PerfTune.Managers;
    using PerfTune.ViewModelHelpers;

    public class ToggleControlViewModel : ViewModelBase<ToggleControlViewModel>, IToggleButtonViewModel
    {
        /// <summary>
        /// Attached bool property whose changes go to ToggleButtonViewModelHandler.Callback.
        /// </summary>
        public static readonly DependencyProperty ToggleHandlerProperty = DependencyProperty.RegisterAttached(
           "ToggleHandler",
           typeof(bool),
           typeof(ToggleControlViewModel),
           new UIPropertyMetadata(false, ToggleButtonViewModelHandler.Callback));

        private bool isChecked = false;

        public ToggleControlViewModel(string id, string displayName)
        {
            this.Id = id;
            this.DisplayName = displayName;

            // The tag links the button to this view model; its PropertyName reaches Click, which
            // does not use it.
            this.ToggleTag = new ToggleButtonTag
            {
                PropertyName = "Toggle",
                ViewModel = this
            };
        }

        public event Action<string> OnChecked;

        public string AutomationId { get; set; }

        public ToggleButtonTag ToggleTag { get; private set; }

        public string Id { get; private set; }

        public string DisplayName { get; private set; }

        public bool IsChecked
        {
            get
            {
                return this.isChecked;
            }

            set
            {
            }
        }

        public static bool GetToggleHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ToggleHandlerProperty);
        }

        public static void SetToggleHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ToggleHandlerProperty, value);
        }

        /// <summary>
        /// Sets the state directly, without raising OnChecked.
        /// </summary>
        public void SelectItem(bool isSelected)
        {
            this.isChecked = isSelected;
            this.NotifyPropertyChanged("IsChecked");
        }

        /// <summary>
        /// OnChecked receives Id before the item is marked checked. A click on a checked item
        /// raises nothing and leaves it checked.
        /// </summary>
        public void Click(string propertyname)
        {
            if (!isChecked && (OnChecked != null))
            {
                this.OnChecked(this.Id);
                isChecked = true;
            }
            this.NotifyPropertyChanged("IsChecked");
        }
    }
}
