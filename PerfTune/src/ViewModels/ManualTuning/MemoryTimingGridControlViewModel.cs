/*
 * Presents memory timing controls as a grid. The constructor collects every control in the Memory
 * category with subcategory Timings, sorts them by TuningOrder and wraps each in a
 * RangeControlViewModel. It also sets UI automation ids derived from the control Id.
 * CustomTimingsVisible follows the tuning manager's IsCustomMemoryProposed: it is read once at
 * construction and again on each tuning-state change.
 */
using BravaRex.Common;
using PerfTune.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static BravaRex.Common.ControlIdHelper;
using Intel.Overclocking.SDK;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels.ManualTuning
{
    public class MemoryTimingGridControlViewModel : ManualControlViewModelBase
    {
        public MemoryTimingGridControlViewModel(TuningControl ctrl)
        {
            tuningControl = ctrl;
            ControlType = Intel.Overclocking.SDK.Profile.ControlType.MemoryTiming;
            // Each id joins a fixed prefix and the control Id; for example, Id 42 gives
            // TuningCombo:42 and TuningInfo:42.
            ComboAutomationId = StringHelpers.FormatNeutral("TuningCombo:{0}", ctrl.Id);
            InfoIconAutomationId = StringHelpers.FormatNeutral("TuningInfo:{0}", ctrl.Id);
            RestartIconAutomationId = StringHelpers.FormatNeutral("TuningRestart:{0}", ctrl.Id);
            DiscardButtonAutomationId = StringHelpers.FormatNeutral("TuningDiscard:{0}", ctrl.Id);

            IManualTuningManager mtm = IoC.Resolve<IManualTuningManager>();
            var controls = mtm.GetControls();
            List<TuningControl> memCtrls = controls.Where(p => p.PrimaryCategory == "Memory")
                                                            .Where(p => p.SubCategory1 == "Timings")
                                                            .ToList();
            // Sorting happens before wrapping, so the grid order follows TuningOrder rather than
            // the manager's order.
            List<TuningControl> sortMemCtrls = memCtrls.OrderBy(p => p.TuningOrder).ToList();
            MemoryTimingControls = sortMemCtrls.Select(p => new RangeControlViewModel(p)).ToList();
            mtm.OnTuningStateChanged += OnTuningStateChanged;
            CustomTimingsVisible = IoC.Resolve<IManualTuningManager>().IsCustomMemoryProposed;
        }

        public List<RangeControlViewModel> MemoryTimingControls { get; set; }
        public string InfoIconAutomationId
        {
            get; private set;
        }

        public string DiscardButtonAutomationId
        {
            get; private set;
        }

        public string RestartIconAutomationId
        {
            get; private set;
        }

        public string ComboAutomationId
        {
            get; private set;
        }

        protected override void DiscardChanges()
        {
        }

        private void OnTuningStateChanged(object sender, EventArgs e)
        {
            // The constructor sets this value without notifying. Only this handler raises the
            // change, so bindings refresh on later state changes.
            CustomTimingsVisible = IoC.Resolve<IManualTuningManager>().IsCustomMemoryProposed;
            NotifyPropertyChanged(p => p.CustomTimingsVisible);
        }
    }
}
