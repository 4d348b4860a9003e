/*
 * Builds the automatic fan-curve chart. Initialize creates one ThermalControllerLine per pair of
 * fan controller and zone found among the Cooling/Automatic/FanController tuning controls, and
 * colors each line. CalculateLines then gives each line a three-point curve of duty cycle against
 * temperature, built from the controller's MIN, MAX and OFFMODE values and the zone's MIN, RANGE
 * and ALLON values. Initialize subscribes to OnUpdateValues of every automatic cooling control, so
 * any value change recomputes all curves. ControllerLines stays null until Initialize runs, so
 * ActivateController, Refresh and DisplayZone need it called first.
 */
using BravaRex.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTune.Utilities;
using PerfTune.ViewModels.ManualTuning;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    public class ThermalZonesChartViewModel : ViewModelBase<ThermalZonesChartViewModel>
    {

        public SortableObservableCollection<ThermalControllerLine> ControllerLines { get; set; }
        /// <summary>
        /// Lowest zone low temperature and highest curve temperature from the latest CalculateLines
        /// pass.
        /// </summary>
        decimal minReported;
        decimal maxReported;
        bool noControllerLinesAvailable;

        public ThermalZonesChartViewModel()
        {
        }


        /// <summary>
        /// True after DisplayZone found no line for the requested zone; setting it raises a change
        /// notification for bindings.
        /// </summary>
        public bool NoControllersAvailable
        {
            get
            {
                return noControllerLinesAvailable;
            }
            set
            {
                noControllerLinesAvailable = value;
                NotifyPropertyChanged(p => p.NoControllersAvailable);
            }
        }

        public void ActivateController(string zoneId, string controllerId)
        {
            // Only the last dot segment is compared, matching the ControllerId stored by
            // Initialize, e.g. "Board.FanA" matches lines with ControllerId "FanA".
            string[] split = controllerId.Split('.');
            string controllerIdOnly = split.Last();
            ControllerLines.ForEach(p => p.ZIndex = 0);
            var activeLines = ControllerLines.Where(p => p.ControllerId == controllerIdOnly);
            if (activeLines != null)
            {
                activeLines.ForEach(p => p.ZIndex = 5);
                // The ascending sort moves the ZIndex 5 lines to the end of the collection; the
                // reset to 0 above returns the previously active controller's lines to the rest.
                ControllerLines.Sort(p => p.ZIndex, ListSortDirection.Ascending);
            }
        }

        public void Refresh()
        {
            ControllerLines.ForEach(p => p.Refresh());
        }


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void Initialize()
        {

            ControllerLines = new SortableObservableCollection<ThermalControllerLine>();

            IManualTuningManager manualTuningManager = IoC.Resolve<IManualTuningManager>();
            // This is a deferred query, so each later enumeration calls GetControls again; ToList
            // makes the subscription happen at this point, once for each control returned now.
            var zoneBasedFanLines = manualTuningManager.GetControls().Where(p => p.PrimaryCategory == "Cooling").Where(p => p.SubCategory1 == "Automatic");
            zoneBasedFanLines.ToList().ForEach(p => p.OnUpdateValues += OnUpdateValues);

            var controllersWithZoneBasedFanLines = zoneBasedFanLines.Where(p => p.PrimaryCategory == "Cooling")
                .Where(p => p.SubCategory1 == "Automatic")
                .Where(p => p.SubCategory2 == "FanController")
                .Select(p => p.SubCategory3)
                .Distinct();

            // SubCategory3 carries the controller id, and Distinct processes each controller once.
            foreach (string curControllerId in controllersWithZoneBasedFanLines)
            {

                var curControllerLines = zoneBasedFanLines.Where(p => p.PrimaryCategory == "Cooling")
                    .Where(p => p.SubCategory1 == "Automatic")
                    .Where(p => p.SubCategory2 == "FanController")
                    .Where(p => p.SubCategory3 == curControllerId);

                /// Find all of the zoneids that this controller supports
                HashSet<string> zoneIds = new HashSet<string>();
                // Zone ids come from the comma-separated RelatedControls of all of this
                // controller's lines. The HashSet keeps one chart line per zone even when several
                // controls list it, and a controller with no related controls gets no chart line.
                foreach (var curControllerLine in curControllerLines)
                {
                    if (String.IsNullOrEmpty(curControllerLine.RelatedControls) == false)
                    {
                        var curRelatedControls = curControllerLine.RelatedControls.Split(',').ToList();
                        curRelatedControls.ForEach(p => zoneIds.Add(p));
                    }
                }

                foreach (var curZoneId in zoneIds)
                {
                    ControllerLines.Add(new ThermalControllerLine { ControllerId=curControllerId, ZoneId=curZoneId});
                }
            }



            ICoolingManager coolingManager = IoC.Resolve<ICoolingManager>();
            for( int loop=0;loop<ControllerLines.Count();loop ++)
            {
                string curControllerId = ControllerLines[loop].ControllerId;
                // The color lookup uses the zone's last dot segment, while DisplayZone and
                // CalculateLines use the full ZoneId.
                string curZoneSplit = ControllerLines[loop].ZoneId.Split('.').Last<string>();

                var curZoneColor = coolingManager.GetControllerColor(curControllerId, curZoneSplit);
                ControllerLines[loop].SetLineColor(curZoneColor);
            }

            CalculateLines();

            ControllerLines.Sort(p => p.ZIndex, ListSortDirection.Ascending);
        }

        public void DisplayZone(string zoneId)
        {
            int found = 0;
            foreach (var curController in ControllerLines)
            {
                // This is a substring match, so a zoneId of "Zone1" also shows lines whose ZoneId
                // is "Zone10".
                if (curController.ZoneId.Contains(zoneId))
                {
                    found++;
                    curController.IsVisible = true;
                }
                else
                {
                    curController.IsVisible = false;
                }
            }

            NoControllersAvailable = found == 0;
        }


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private void CalculateLines()
        {
            // Locks on the instance so overlapping OnUpdateValues calls rebuild the lines one at a
            // time.
            lock (this)
            {
                IManualTuningManager manualTuningManager = IoC.Resolve<IManualTuningManager>();



                // These start values bound the chart range: minTemp never rises above 100 and
                // maxTemp never falls below 0, whatever the zones report.
                decimal minTemp = 100;
                decimal maxTemp = 0;

                foreach (var curController in this.ControllerLines)
                {
                    // Clearing first means repeated updates replace the curve instead of stacking
                    // new ones.
                    curController.ResetLines();
                    var controllerLines = manualTuningManager.GetControls()
                        .Where(p => p.PrimaryCategory == "Cooling")
                        .Where(p => p.SubCategory1 == "Automatic")
                        .Where(p => p.SubCategory2 == "FanController")
                        .Where(p => p.SubCategory3 == curController.ControllerId);

                    HashSet<string> relatedZoneIds = new HashSet<string>();
                    ControllerSettings cs = GetControllerSettings(controllerLines, ref relatedZoneIds);

                    // OK, if the controller supports a zone then there should be a zone setting
                    var zoneLines = manualTuningManager.GetControls()
                        .Where(p => p.Category == curController.ZoneId);

                    // Zone settings come from controls whose Category equals the line's full
                    // ZoneId. If min duty is above max duty, max is raised to it, so 40 and 30
                    // become 40 and 40. Example: duty 25 and 60 with zone low 30, range 20 and
                    // all-on 70 give the points (25, 30), (60, 50) and (100, 70).
                    var zoneSettings = GetZoneSettings(zoneLines);



                    // fix minultions aren't less then maxultions
                    if (cs.MinDutyCycle > cs.MaxDutyCycle) cs.MaxDutyCycle = cs.MinDutyCycle;


                    // Add minimum line
                    CoolingZonePoint lowPoint = new CoolingZonePoint { DutyCycle = cs.MinDutyCycle, Temperature = zoneSettings.LowTemp };
                    // Add maximum line
                    CoolingZonePoint midPoint = new CoolingZonePoint { DutyCycle = cs.MaxDutyCycle, Temperature = zoneSettings.LowTemp + zoneSettings.RangeTemp };
                    // Add all on line
                    CoolingZonePoint highPoint = new CoolingZonePoint { DutyCycle = 100, Temperature = zoneSettings.AllOnTemp };

                    // This is required to be able to properly define the max property for the graph
                    if (zoneSettings.LowTemp < minTemp)
                        minTemp = zoneSettings.LowTemp;
                    // maxTemp takes the larger of the all-on temperature and low plus range,
                    // because the mid point can lie past the all-on point when the range is wide.
                    if (zoneSettings.AllOnTemp > maxTemp)
                        maxTemp = zoneSettings.AllOnTemp;
                    if (zoneSettings.LowTemp + zoneSettings.RangeTemp > maxTemp)
                        maxTemp = zoneSettings.LowTemp + zoneSettings.RangeTemp;



                    // Push all this data into the line
                    curController.AddLine(cs.OffMode, lowPoint, midPoint, highPoint, curController.ZoneId);

                    // Assigned inside the loop, so after the last line these hold the extremes
                    // over all lines.
                    this.minReported = minTemp;
                    this.maxReported = maxTemp;
                }
            }
        }

        /// <summary>
        /// A change to any automatic cooling control recomputes every line, not just the affected
        /// controller's.
        /// </summary>
        private void OnUpdateValues(object sender, EventArgs e)
        {
            CalculateLines();
        }

        /// <summary>
        /// A controller's MIN and MAX duty cycles and whether its off mode is set.
        /// </summary>
        class ControllerSettings
        {
            public decimal MinDutyCycle { get; set; }
            public decimal MaxDutyCycle { get; set; }
            public bool OffMode { get; set; }
        }


        /// <summary>
        /// Zone temperatures: where the ramp starts, how wide it is, and where the fans reach 100.
        /// </summary>
        class ZoneSettings
        {
            public decimal LowTemp { get; set; }
            public decimal RangeTemp { get; set; }
            public decimal AllOnTemp { get; set; }
        }

        /// <summary>
        /// For each keyword, the last control whose Id contains it wins; missing controls leave 0
        /// and false. OffMode is true only for a proposed raw value of exactly 1. Ids are matched
        /// as substrings, so one Id containing both MIN and MAX sets both values.
        /// </summary>
        private ControllerSettings GetControllerSettings(IEnumerable<TuningControl> controls, ref HashSet<string> relatedZoneIds)
        {
            ControllerSettings retVal = new ControllerSettings();
            foreach (var curControl in controls)
            {
                if (curControl.Id.Contains("MIN"))
                    retVal.MinDutyCycle = curControl.ProposedValue.RawValue;
                if (curControl.Id.Contains("MAX"))
                    retVal.MaxDutyCycle = curControl.ProposedValue.RawValue;
                if (curControl.Id.Contains("OFFMODE"))
                {
                    retVal.OffMode = false;
                    if (curControl.ProposedValue.RawValue == 1)
                        retVal.OffMode = true;
                }

                // Save the related zones
                if (curControl.RelatedControls != null)
                {
                    var curRelatedZones = curControl.RelatedControls.Split(',');
                    foreach (string curControllerId in curRelatedZones)
                        relatedZoneIds.Add(curControllerId);
                }

            }
            return retVal;
        }

        /// <summary>
        /// The inner loop assigns the same values on every outer pass, so the result equals a
        /// single pass: the last matching control wins, and an empty sequence leaves all three at
        /// 0. A zone control whose Id contains MIN supplies LowTemp.
        /// </summary>
        private ZoneSettings GetZoneSettings(IEnumerable<TuningControl> controls)
        {
            ZoneSettings retVal = new ZoneSettings();
            foreach (var curControl in controls)
            {
                foreach (var curControl2 in controls)
                {
                    if (curControl2.Id.Contains("ALLON"))
                        retVal.AllOnTemp = curControl2.ProposedValue.RawValue;
                    if (curControl2.Id.Contains("RANGE"))
                        retVal.RangeTemp = curControl2.ProposedValue.RawValue;
                    if (curControl2.Id.Contains("MIN"))
                        retVal.LowTemp = curControl2.ProposedValue.RawValue;
                }
            }
            return retVal;
        }

    }
}
