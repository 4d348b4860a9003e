namespace PerfTune.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using BravaRex.Common;
    using PerfTune.Interfaces;
    using PerfTune.ViewModelHelpers;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// This view model is responsible for providing ui bindings for a single tab in the ThermalZone
    /// user control.  One zone view is linked to each tab.
    /// </summary>
    public class ThermalZoneViewModel : ViewModelBase<ThermalZoneViewModel>, IToggleButtonViewModel
    {
        /// <summary>
        /// This delegate is used to handle the ZoneChanged event.
        /// </summary>
        /// <param name="sender">Source of the event</param>
        /// <param name="zoneId">Zone Id for the associated zone view model.</param>
        public delegate void ZoneChangedHandler(object sender, string zoneId);

        /// <summary>
        /// Is this zone currently showing
        /// </summary>
        private bool isDisplayed;

        /// <summary>
        /// This event is raied when the cooling zone view selection changes.
        /// </summary>
        public event ZoneChangedHandler OnZoneChanged;

        /// <summary>
        /// This event is raised when the activate controller button is clicked.
        /// </summary>
        public event System.Action<string, string> OnActivateControllerEvent;

        /// <summary>
        /// This attached property is used to hook up toggle button handling for this view model
        /// </summary>
        public static readonly DependencyProperty ToggleButtonHandlerProperty = DependencyProperty.RegisterAttached("ToggleButtonHandler", typeof(bool), typeof(ThermalZoneViewModel), new UIPropertyMetadata(false, ToggleButtonViewModelHandler.Callback));

        /// <summary>
        /// Zoneid/mappings for object 
        /// </summary>
        private ZoneIdMapppings zoneIdMappings = new ZoneIdMapppings();

        /// <summary>
        /// Initializes a new instance of the ThermalZoneViewModel class.
        /// </summary>
        /// <param name="zoneId">Associated zone id for this VM</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public ThermalZoneViewModel(string zoneId)
        {
            // Unmapped zone ids fall back to the raw id as the display name.
            this.DisplayName = this.zoneIdMappings.GetZoneName(zoneId);
            this.ZoneId = zoneId;
            // Example: zone "CPUCore" gives the automation id "CoolingZone:CPUCore".
            this.CoolingZoneTabAutomationId = "CoolingZone:" + zoneId;

            //  - Retrieve the controls we need.
            IManualTuningManager manual = IoC.Resolve<IManualTuningManager>();
            Error.Check(manual != null);
            // Only settable controls filed under Cooling/Automatic/Zone/<zoneId> belong to this
            // zone. The query is deferred and runs again each time it is enumerated.
            var zoneControls = from p in manual.GetControls()
                               where p.IsSettable
                               where p.PrimaryCategory == "Cooling"
                               where p.SubCategory1 == "Automatic"
                               where p.SubCategory2 == "Zone"
                               where p.SubCategory3 == zoneId
                               select p;

            //  - Sort the controls so they show up in the correct order
            var orderedList = from p in zoneControls
                              orderby p.SortOrder
                              select p;

            // OrderBy buffers its input before yielding, so changing SortOrder inside this loop
            // does not disturb the iteration.
            foreach (TuningControl control in orderedList)
            {
                //Set controls to the desired sort order with MIN, RANGE, ALLON at bottom of the page so they show in the correct order
                if (control.Id.Contains("MIN"))
                {
                    // The checks are independent and case-sensitive, so an id matching several
                    // substrings keeps the last one; for example, one containing both MIN and
                    // RANGE ends with 2.
                    control.SortOrder = 1;
                }

                if (control.Id.Contains("RANGE"))
                {
                    control.SortOrder = 2;
                }

                if (control.Id.Contains("ALLON"))
                {
                    control.SortOrder = 3;
                }
            }

            // Every enumeration below re-runs the filter over manual.GetControls(). The SortOrder
            // values set above apply only if it returns the same objects.
            orderedList = from p in orderedList
                          orderby p.SortOrder
                          select p;

            // RelatedControls holds comma-separated controller ids, or null when a control has
            // none.
            var list = from p in orderedList select p.RelatedControls;

            //  - Generate the list of unique related controls
            HashSet<string> relatedControls = new HashSet<string>();
            // The HashSet removes ids repeated across controls. Its enumeration order is
            // unspecified, so the Controllers order is not guaranteed.
            foreach (string item in list)
            {
                if (item != null)
                {
                    // Pieces are not trimmed: "A,,B," yields "A" and "B", but "A, B" yields "A"
                    // and " B".
                    string[] ids = item.Split(',');
                    foreach (string newId in ids)
                    {
                        if (!string.IsNullOrEmpty(newId))
                        {
                            relatedControls.Add(newId);
                        }
                    }
                }
            }

            //  - Generate the controller view model objects for any other controls
            this.Controllers = relatedControls.Select(p => new ThermalControllerViewModel(p, zoneId)).ToList();
            // With no related controllers, only controls whose Name contains "All On" are shown.
            // This match is on Name, whereas the sort step above matched "ALLON" in Id.
            if (this.Controllers.Count == 0)
            {
                //  - If none are found (as with ambient zones) use the ALLON control for the master range.
                var allOn = from p in orderedList
                            where p.Name.Contains("All On")
                            select p;

                this.ZoneControls = allOn.Select(p => new RangeControlViewModel(p)).ToList();
            }
            else
            {
                //  - Create the range view model
                this.ZoneControls = orderedList.Select(p => new RangeControlViewModel(p)).ToList();
            }

            // Each controller's activation is forwarded with this zone's id through
            // OnActivateController.
            this.Controllers.ForEach(p => p.OnActivateController += OnActivateController);
            this.ToggleTag = new ToggleButtonTag()
            {
                PropertyName = "Toggle",
                ViewModel = this
            };
        }

        /// <summary>
        /// Gets attached property value for ToggleButtonHandlerProperty in resource data
        /// </summary>
        /// <param name="obj">Resource being looked up for value</param>
        /// <returns>Boolean value</returns>
        public static bool GetToggleButtonHandler(DependencyObject obj)
        {
            // XAML finds the attached property through Get/Set methods named after
            // "ToggleButtonHandler", so these names must match the registration.
            return (bool)obj.GetValue(ToggleButtonHandlerProperty);
        }

        /// <summary>
        /// Sets attached property value for our Xaml resource
        /// </summary>
        /// <param name="obj">Xaml resource</param>
        /// <param name="value">Attached boolean value</param>
        public static void SetToggleButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ToggleButtonHandlerProperty, value);
        }

        /// <summary>
        /// Gets the ZoneId identifier for this object. 
        /// </summary>
        public string ZoneId { get; set; }

        /// <summary>
        /// Gets the friendly display name for the zone.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the toggle tag value for this viewmodel
        /// </summary>
        public ToggleButtonTag ToggleTag { get; set; }

        /// <summary>
        /// Gets the zones individual controls.
        /// </summary>
        public List<RangeControlViewModel> ZoneControls { get; set; }

        /// <summary>
        /// Gets the list of thermal controllers that belong to this zone.
        /// </summary>
        public List<ThermalControllerViewModel> Controllers { get; set; }

        /// <summary>
        /// Gets id for test automation
        /// </summary>
        public string CoolingZoneTabAutomationId { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this Zone is showing or not
        /// </summary>
        public bool IsZoneSelected
        {
            get
            {
                return this.isDisplayed;
            }

            set
            {
                this.NotifyPropertyChanged("IsZoneSelected");
            }
        }

        /// <summary>
        /// Gets a value indicating whether the zone is being displayed or not.
        /// </summary>
        public bool IsDisplayed
        {
            get
            {
                return this.isDisplayed;
            }

            private set
            {
                this.isDisplayed = value;
                this.NotifyPropertyChanged("IsDisplayed");
            }
        }

        /// <summary>
        /// Marks this view model as currently being visible or not.
        /// </summary>
        /// <param name="display">Is it currently displayed?</param>
        public void DisplayZone(bool display)
        {
            // IsZoneSelected reads the same field as IsDisplayed, so both notifications are raised
            // to keep bindings of either in step.
            this.IsDisplayed = display;
            this.NotifyPropertyChanged("IsZoneSelected");
            // OnZoneChanged is raised only when a zone is shown, not when it is hidden.
            if (display && this.OnZoneChanged != null)
            {
                this.OnZoneChanged(this, this.ZoneId);
            }
        }

        /// <summary>
        /// Handles click events for toggle button
        /// </summary>
        /// <param name="propertyname">Toggle button name</param>
        public void Click(string propertyname)
        {
            // Clicking the zone already shown does nothing, so OnZoneChanged is not raised twice.
            // Clicking never hides a zone.
            if (isDisplayed)
            {
                return;
            }

            this.DisplayZone(true);
        }

        /// <summary>
        /// Handles the OnActivateController event for each controller in the list.  Each event gets sent
        /// up to the higher level ThermalZoneViewModel.  That view model is responsible for re-raising the 
        /// event so ThermalProfileViewModel can manage the event across zones.
        /// </summary>
        /// <param name="controllerId">Current Controller being activated.</param>
        private void OnActivateController(string controllerId)
        {
            if (this.OnActivateControllerEvent != null)
            {
                // Listeners receive the zone id first and the controller id second.
                this.OnActivateControllerEvent(this.ZoneId, controllerId);
            }
        }
    }
}
