/*
 * Drives the cooling section of manual tuning. It finds the THERMAL_MODE control, maps its two
 * possible values to automatic and manual, and keeps a pair of visibility flags matched to
 * whichever value is proposed. Clicking the Manual or Automatic toggle proposes the matching value
 * to the tuning manager, and the control's OnUpdateValues event moves the flags when the proposal
 * changes. It also builds range controls for the manual cooling settings, one zone view model per
 * distinct automatic zone name, and a chart. Selecting a zone hides the other zones and shows the
 * selected one on the chart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using PerfTune.Interfaces;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using System.Windows;

namespace PerfTune.ViewModels
{
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces")]
    public class ThermalControlsViewModel : ManualControlViewModelBase, IToggleButtonViewModel
    {
        #region Attached Property
        /// <summary>
        /// Registers an attached bool property, default false, whose change callback is
        /// ToggleButtonViewModelHandler.Callback; the static get and set methods below are its
        /// accessors.
        /// </summary>
        public static readonly DependencyProperty ToggleButtonHandlerProperty = DependencyProperty.RegisterAttached("ToggleButtonHandler",
                                                                                                                    typeof (bool),
                                                                                                                    typeof (ThermalControlsViewModel),
                                                                                                                    new UIPropertyMetadata(false, ToggleButtonViewModelHandler.Callback));

        public static bool GetToggleButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ToggleButtonHandlerProperty);
        }

        public static void SetToggleButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ToggleButtonHandlerProperty, value);
        }
        #endregion

        #region Private Fields
        private bool isAutomaticModeVisible;
        private bool isManualModeVisible;

        /// <summary>
        /// Stays null if the constructor finds no THERMAL_MODE control.
        /// </summary>
        private TuningControl coolingModeToggleControl;
        /// <summary>
        /// These two are set only when the toggle has exactly two possible values. If the first
        /// value's raw value is 1, it is automatic and the second is manual; otherwise the first is
        /// manual and the second automatic.
        /// </summary>
        private TuningValue automaticModeValue;
        private TuningValue manualModeValue;
        #endregion

        #region Properties

        public List<RangeControlViewModel> ManualControls { get; private set; }

        public ToggleButtonTag ManualToggleTag { get; private set; }

        public ToggleButtonTag AutomaticToggleTag { get; private set; }

        /// <summary>
        /// The setter is empty, so a binding can write here without effect; the value follows
        /// IsManualModeVisible.
        /// </summary>
        public bool IsManualModeSelected
        {
            get { return IsManualModeVisible; }
            set { }
        }

        public bool IsAutomaticModeSelected
        {
            get { return isAutomaticModeVisible; }
            set { }
        }

        /// <summary>
        /// Notifies both the visible and the selected property, because IsAutomaticModeSelected
        /// reads the same field.
        /// </summary>
        public bool IsAutomaticModeVisible
        {
            get
            {
                return isAutomaticModeVisible;
            }
            private set
            {
                isAutomaticModeVisible = value;
                NotifyPropertyChanged("IsAutomaticModeVisible");
                NotifyPropertyChanged("IsAutomaticModeSelected");
            }
        }

        public bool IsManualModeVisible
        {
            get
            {
                return isManualModeVisible;
            }
            set
            {
                isManualModeVisible = value;
                NotifyPropertyChanged("IsManualModeVisible");
                NotifyPropertyChanged("IsManualModeSelected");
            }
        }

        public List<ThermalZoneViewModel> ThermalZones { get; set; }

        public ThermalZonesChartViewModel Chart { get; set; }
        #endregion

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public ThermalControlsViewModel(TuningControl ctrl)
        {
            // The PropertyName strings match the two cases handled in Click.
            ManualToggleTag = new ToggleButtonTag() { PropertyName = "Manual", ViewModel = this };
            AutomaticToggleTag = new ToggleButtonTag() { PropertyName = "Automatic", ViewModel = this };

            this.tuningControl = ctrl;
            ControlType = ControlType.ThermalControl;

            IManualTuningManager tuningManager = IoC.Resolve<IManualTuningManager>();

            // Each control in the Cooling category whose first subcategory is Manual gets its own
            // RangeControlViewModel.
            ManualControls = (from c in tuningManager.GetControls()
                               where c.PrimaryCategory == "Cooling"
                               where c.SubCategory1 == "Manual"
                               select new RangeControlViewModel(c)).ToList();

            // Starts in automatic mode; the THERMAL_MODE check below switches to manual when
            // needed.
            IsManualModeVisible = false;
            IsAutomaticModeVisible = true;

            // SingleOrDefault gives null when no control has this id and throws if more than one
            // does.
            TuningControl controlControl = tuningManager.GetControls().SingleOrDefault(p => p.Id == "THERMAL_MODE");

            if (controlControl == null)
            {
                Logging.LogError("Cooling toggle control could not be found");
            }
            else
            {
                controlControl.OnUpdateValues += OnUpdateValues;

                // With any count other than two, both values stay null. For example, if index 0
                // has raw value 0, it becomes manual and index 1 becomes automatic.
                if (controlControl.PossibleValues.Count == 2)
                {
                    TuningValue tuningValue = controlControl.PossibleValues[0];
                    if (tuningValue.RawValue == 1)
                    {
                        automaticModeValue = controlControl.PossibleValues[0];
                        manualModeValue = controlControl.PossibleValues[1];
                    }
                    else
                    {
                        manualModeValue = controlControl.PossibleValues[0];
                        automaticModeValue = controlControl.PossibleValues[1];
                    }
                }

                coolingModeToggleControl = controlControl;

                // Any proposed raw value other than 1 counts as manual, so 0 and 2 both show the
                // manual panel.
                if (coolingModeToggleControl.ProposedValue.RawValue != 1)
                {
                    IsManualModeVisible = true;
                    IsAutomaticModeVisible = false;
                }
            }

            // Zone names come from the third subcategory of automatic Cooling Zone controls.
            // Distinct keeps one entry per name, so several controls in one zone yield one
            // ThermalZoneViewModel.
            List<string> zoneNames = (from c in tuningManager.GetControls()
                                      where c.PrimaryCategory == "Cooling"
                                      where c.SubCategory1 == "Automatic"
                                      where c.SubCategory2 == "Zone"
                                      select c.SubCategory3).Distinct().ToList();

            ThermalZones = zoneNames.Select(p => new ThermalZoneViewModel(p)).ToList();
            ThermalZones.ForEach(p => p.OnZoneChanged += OnZoneChanged);
            ThermalZones.ForEach(p => p.OnActivateControllerEvent += OnActivateControllerEvent);

            Chart = new ThermalZonesChartViewModel();
            Chart.Initialize();

            // Displays the first zone by default
            if (ThermalZones.Count > 0)
            {
                ThermalZones[0].DisplayZone(true);
            }
        }

        protected override void DiscardChanges()
        {
            // Nothing to do here
        }

        /// <summary>
        /// Hides every zone whose id differs from zoneId, leaves the matching zone as it is, then
        /// shows zoneId on the chart if one exists.
        /// </summary>
        private void OnZoneChanged(object sender, string zoneId)
        {
            IEnumerable<ThermalZoneViewModel> filteredZones = from p
                                                              in ThermalZones
                                                              where p.ZoneId != zoneId
                                                              select p;

            foreach (var fZones in filteredZones)
            {
                fZones.DisplayZone(false);
            }

            if (Chart != null)
            {
                Chart.DisplayZone(zoneId);
            }
        }

        /// <summary>
        /// selectedValue starts as the manual value, so any name other than Automatic proposes
        /// manual, including unknown names. Only Manual and Automatic change the visibility flags.
        /// </summary>
        public void Click(string propertyname)
        {
            TuningValue selectedValue = manualModeValue;
            switch (propertyname)
            {
                case "Manual":
                    IsManualModeVisible = true;
                    IsAutomaticModeVisible = false;
                    break;

                case "Automatic":
                    selectedValue = automaticModeValue;
                    IsAutomaticModeVisible = true;
                    IsManualModeVisible = false;
                    break;
            }

            IManualTuningManager tuningManager = IoC.Resolve<IManualTuningManager>();
            // The value is only proposed to the tuning manager; nothing is applied here.
            tuningManager.ProposeChange(coolingModeToggleControl, selectedValue);
        }

        /// <summary>
        /// Compares the proposed value with the stored values using ==. The flags move only when
        /// the proposal matches one of them and that panel is not already shown; any other value
        /// leaves the flags unchanged.
        /// </summary>
        private void OnUpdateValues(object sender, EventArgs e)
        {
            if (coolingModeToggleControl.ProposedValue == automaticModeValue && !isAutomaticModeVisible)
            {
                IsAutomaticModeVisible = true;
                IsManualModeVisible = false;
            }

            if (coolingModeToggleControl.ProposedValue == manualModeValue && !isManualModeVisible)
            {
                IsAutomaticModeVisible = false;
                IsManualModeVisible = true;
            }
        }

        /// <summary>
        /// Forwards a zone's controller activation straight to the chart.
        /// </summary>
        private void OnActivateControllerEvent(string zoneId, string controllerId)
        {
            Chart.ActivateController(zoneId, controllerId);
        }
    }
}
