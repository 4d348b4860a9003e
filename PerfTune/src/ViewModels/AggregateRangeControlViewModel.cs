/*
 * Presents several per-core tuning controls as one range control. The constructor copies the
 * controls, builds a value list holding only the displays every control shares plus a mixed-values
 * sentinel, and subscribes to each control's update event. A chosen value is proposed to all cores
 * in one change list. Each per-core update recomputes the shown active and proposed values, using
 * the sentinel where cores disagree.
 */
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PerfTune.ViewModels
{
    public class AggregateRangeControlViewModel : RangeControlViewModel
    {
        #region Fields
        /// <summary>
        /// Sentinel used wherever the per-core controls disagree; its display is also appended to
        /// the possible values.
        /// </summary>
        private static readonly TuningValue MULTIPLE_VALUES = new TuningValue() { Display = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedDisplayValue, Value = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue };
        private IManualTuningManager manualTuningManager;
        private List<XtuTuningChangeList> controlChangeList = new List<XtuTuningChangeList>();
        private List<TuningControl> perCoreControls = new List<TuningControl>();
        private List<string> initPossibleValues = new List<string>();
        #endregion

        /// <summary>
        /// A null controlList returns before the manager is set or any event is hooked; a null
        /// manager falls back to the IoC container.
        /// </summary>
        public AggregateRangeControlViewModel(List<TuningControl> controlList, TuningControl initControl, IManualTuningManager manualTuningManager = null) : base(initControl)
        {
            if (controlList == null)
                return;

            this.manualTuningManager = manualTuningManager;
            if (this.manualTuningManager == null)
            {
                this.manualTuningManager = IoC.Resolve<IManualTuningManager>();
            }

            perCoreControls.AddRange(controlList);

            AggregatePossibleValues();

            foreach (TuningControl ctrl in perCoreControls)
            {
                ctrl.OnUpdateValues += OnUpdateValues;
            }
        }

        /// <summary>
        /// Builds one change list with an item per core, each carrying the new value and that
        /// core's enabled and reboot flags, and submits it under the given operation.
        /// </summary>
        public override void CreateProposalList(TuningValue newValue, TuningOperation operation)
        {
            controlChangeList.Clear();
            XtuTuningChangeList newChangeList = new XtuTuningChangeList();
            foreach (TuningControl ctrl in perCoreControls)
            {
                newChangeList.ProposedValues.Add(new TuningItem(ctrl.Id, newValue, ctrl.IsEnabled, ctrl.IsRebootRequired));
                controlChangeList.Add(newChangeList);
            }

            manualTuningManager.ProposeChanges(newChangeList, operation);
        }

        /// <summary>
        /// Same batch as above, but always submitted as a clipboard add, returning the manager's
        /// result.
        /// </summary>
        public override bool CreateProposalList(TuningValue newValue)
        {
            controlChangeList.Clear();
            XtuTuningChangeList newChangeList = new XtuTuningChangeList();
            foreach (TuningControl ctrl in perCoreControls)
            {
                newChangeList.ProposedValues.Add(new TuningItem(ctrl.Id, newValue, ctrl.IsEnabled, ctrl.IsRebootRequired));
                controlChangeList.Add(newChangeList);
            }

            return manualTuningManager.ProposeChanges(newChangeList, TuningOperation.ClipboardAdd);
        }

        private void AggregatePossibleValues()
        {
            if (!perCoreControls.Any()) return;
            // Keeps a display only if it occurs as many times as there are controls: with three
            // cores, a value all three list stays, while one listed by only two is dropped.
            var allValues = perCoreControls.SelectMany(obj => obj.PossibleValues.Select(x => x.Display))
                                            .GroupBy(value => value)
                                            .Where(group => group.Count() == perCoreControls.Count)
                                            .Select(group => group.Key)
                                            .ToList();

            allValues.Add(MULTIPLE_VALUES.Display);


            // Compares order-insensitively, so the list is replaced and listeners notified only
            // when its contents actually differ.
            if (PossibleValues == null || !PossibleValues.OrderBy(t => t).SequenceEqual(allValues.OrderBy(t => t)))
            {
                PossibleValues = allValues;
                NotifyPropertyChanged(nameof(PossibleValues));
            }
        }

        /// <summary>
        /// Returns the sentinel when the selected values differ across cores, else the one shared
        /// value; perCoreControls must be non-empty because First throws on an empty sequence.
        /// </summary>
        private TuningValue GetTuningValue(Func<TuningControl, TuningValue> selector)
        {
            var values = perCoreControls.Select(selector).Distinct();

            return values.Count() > 1 ?
                MULTIPLE_VALUES :
                values.First();
        }

        private String GetDisplayValue(Func<TuningControl, TuningValue> selector) => perCoreControls.Select(selector).Distinct().Count() > 1 ? MULTIPLE_VALUES.Display : perCoreControls.Select(selector).Distinct().First().Display;

        protected override void OnUpdateValues(object sender, EventArgs e)
        {
            UpdateValues();
        }

        protected override void UpdatePossibleValues(TuningControl control)
        {
            AggregatePossibleValues();
        }

        /// <summary>
        /// The tick follows the common proposed value, or the sentinel when cores disagree; without
        /// per-core controls everything comes from the single control.
        /// </summary>
        protected override void UpdateRangeViewValues()
        {
            if (perCoreControls.Any())
            {
                List<TuningValue> uniqueProposedValues = perCoreControls.Select(x => x.ProposedValue).Distinct().ToList();
                CurrentTickValue = FindTickIndex(uniqueProposedValues.Count() > 1 ? MULTIPLE_VALUES : uniqueProposedValues.First());
            }
            else
            {
                CurrentTickValue = FindTickIndex(tuningControl.ProposedValue);
            }

            CurrentValue = CurrentTickValue;
            RebootRequired = tuningControl.IsRebootRequired;

            if (perCoreControls.Any())
            {
                // Writes the aggregated values back into tuningControl so its ActiveValue and
                // ProposedValue reflect all cores, then shows their display strings.
                tuningControl.ActiveValue = GetTuningValue(x => x.ActiveValue);
                DisplayActiveValue = tuningControl.ActiveValue.Display;

                tuningControl.ProposedValue = GetTuningValue(x => x.ProposedValue);
                DisplayProposedValue = tuningControl.ProposedValue.Display;
            }
            else
            {
                DisplayActiveValue = tuningControl.ActiveValue.Display;
                DisplayProposedValue = tuningControl.ProposedValue.Display;
            }
        }
    }
}
