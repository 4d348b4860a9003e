/*
 * Provides the view model for one system-information category. It holds the category's component
 * settings, label and order, and decides whether a "Tune" button can lead to a matching tuning
 * page. Setting TuningLink looks the link up in the navigation model's items and records whether
 * it is available. Later navigation-mode changes recompute visibility from that result. A button
 * click, routed through the attached ButtonHandler property and TuneTag, asks the navigation model
 * to go to the linked item. NavigationItems must already be filled when TuningLink is set, or the
 * lookup finds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using PerfTune.ViewModelHelpers;
using BravaRex.Common;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels.SystemInfo
{
    public class SystemInfoCategory : ViewModelBase<SystemInfoCategory>, IButtonViewModel
    {
        /// <summary>
        /// Shared navigation model: it supplies the items used for the link lookup, the current
        /// mode that hides the button, and the navigation target.
        /// </summary>
        private INavigationViewModel navigationViewModel;
        /// <summary>
        /// Set only by the TuningLink setter and never cleared here, so every later mode change
        /// uses it as the baseline for visibility.
        /// </summary>
        private bool tuningLinkAvailable = false;
        private bool tuningLinkVisible = false;        
        private string tuningLink = string.Empty;

        #region Properties

        public SystemInfoCategory(INavigationViewModel navModel)
        {
            Contract.Assert(navModel != null, "NavigationViewModel must not be null");
            this.Settings = new List<ComponentInfo>();
            // The tag ties the "Tune" button to this instance so that clicks reach ButtonClick.
            this.TuneTag = new ButtonTag{PropertyName = "Tune", ViewModel = this};

            this.navigationViewModel = navModel;
            // Subscribing here lets the button's visibility follow mode changes for the lifetime
            // of the navigation model.
            this.navigationViewModel.OnNavigationModeChanged += OnNavigationModeChanged;

            
        }

        public ButtonTag TuneTag { get; set; }     

        public string Id { get; set; }

        public string Label { get; set; }
        
        public List<ComponentInfo> Settings { get; set; }


        public int Order {  get; set; }

        public string TuningLink
        {
            get { return this.tuningLink; }
            set
            {
                
                this.tuningLink = value;
                
                // hide 'Tune' if that subComponent is not enabled.
                if (navigationViewModel.NavigationItems != null)
                {
                    // Items with an empty SubNavigationId are skipped so that an empty link cannot
                    // match them; a link of "Memory" matches an item whose SubNavigationId is
                    // "Memory".
                    NavigationItemViewModel navItem = navigationViewModel.NavigationItems.FirstOrDefault(p => p.SubNavigationId != string.Empty && p.SubNavigationId == tuningLink);
                    // "Processor" counts as available even without a matching navigation item.
                    if (navItem != null || tuningLink == "Processor") 
                    {
                        tuningLinkAvailable = true;
                        tuningLinkVisible = true;
                    }
                }
            }
        }

        public string AutomationId { get; set; }

        /// <summary>
        /// The setter raises no notification; OnNavigationModeChanged raises it after changing the
        /// value.
        /// </summary>
        public bool TuningLinkVisible
        {
            get { return this.tuningLinkVisible; }
            set { this.tuningLinkVisible = value; }
        }
        #endregion

        #region SetAndGetProperties

        /// <summary>
        /// Attached property whose change callback from ButtonViewModelHandler wires a button in
        /// the view to this view model through its ButtonTag.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty = DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(SystemInfoCategory), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        #endregion

        #region IButtonViewModel Interface

        public void ButtonClick(string propertyName)
        {
            // propertyName is ignored, so every button routed here navigates to the linked item.
            this.navigationViewModel.NavigateToItem(this.TuningLink, "Advanced Tuning");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Available links are shown again after each mode change unless the mode is
        /// MidnightCanyon. Notification is skipped when the link is unavailable, because visibility
        /// then stays false.
        /// </summary>
        private void OnNavigationModeChanged()
        {
            this.TuningLinkVisible = this.tuningLinkAvailable;
            if (this.navigationViewModel.CurrentMode == NavigationMode.MidnightCanyon)
            {
                this.TuningLinkVisible = false;
            }

            if (this.tuningLinkAvailable)
            {
                NotifyPropertyChanged(p => p.TuningLinkVisible);
            }
        }
        #endregion
    }
}
