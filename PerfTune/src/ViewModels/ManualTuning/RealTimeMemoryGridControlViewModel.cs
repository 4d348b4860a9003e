/*
 * Shows real-time memory tuning controls grouped by memory point. The constructor wraps each
 * numeric-Id point timing control in a RangeControlViewModel and files it under its point index 1
 * to 4, then exposes one sorted list and one Visibility per point. When the tuning manager offers
 * the point selector control, the constructor also builds a selector view model whose entries are
 * labelled with each point's frequency and shows it. It then tracks the selector's active and
 * proposed values through the selector's OnUpdateValues event.
 */
using BravaRex.Common;
using PerfTune.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Intel.Overclocking.SDK;
using PerfTuneCommon.DataClasses;
using static BravaRex.Common.ControlIdHelper;

namespace PerfTune.ViewModels.ManualTuning
{
    public class RealTimeMemoryGridControlViewModel : ManualControlViewModelBase
    {
        IManualTuningManager tuningManager;
        /// <summary>
        /// Indexed by point number. Slot 0 is never filled because PopulateSagvPointControls only
        /// accepts points 1 to 4, and only slots 1 to 4 are read.
        /// </summary>
        private List<List<RangeControlViewModel>> sagvPointControls = new List<List<RangeControlViewModel>>()
        {
            new List<RangeControlViewModel>(),new List<RangeControlViewModel>(),new List<RangeControlViewModel>(),new List<RangeControlViewModel>(),new List<RangeControlViewModel>()
        };
        /// <summary>
        /// Maps a selector entry index (starting at 1) to that point's frequency display text;
        /// entry 0 gets no key.
        /// </summary>
        private Dictionary<int, string> _memoryPointFrequencies = new Dictionary<int, string>();

        private RangeControlViewModel _memoryPointSelectionControl;
        public RangeControlViewModel MemoryPointSelectionControl
        {
            get
            {
                return _memoryPointSelectionControl;
            }
        }

        public Visibility SagvPointSelectionVisibility { get; set; } = Visibility.Collapsed;

        public RealTimeMemoryGridControlViewModel(TuningControl ctrl)
        {
            tuningControl = ctrl;
            ControlType = Intel.Overclocking.SDK.Profile.ControlType.RealTimeMemory;

            tuningManager = IoC.Resolve<IManualTuningManager>();
            tuningManager.OnTuningStateChanged += OnTuningStateChanged;
            List<TuningControl> sagvTimingControls = tuningManager.GetRealTimeMemoryControls();
            // The selector is optional; without it the selection view model stays null and
            // SagvPointSelectionVisibility keeps its Collapsed default.
            TuningControl sagvPointControlForPointSelect = tuningManager.GetControls().FirstOrDefault(c => c.Id == ControlIdHelper.MemoryPointSelector.ToString());
            if (sagvPointControlForPointSelect != null)
            {
                sagvPointControlForPointSelect.OnUpdateValues += OnSagvPointUpdate;
                ActiveSagvPoint = sagvPointControlForPointSelect.ActiveValue.Display;
                IManualTuningManager mtm = IoC.Resolve<IManualTuningManager>();
                bool freqsRetrieved = true;

                // skip [0] value because it should be Automatic and that value doesn't correspond to a frequency
                for (int i = 1; i < sagvPointControlForPointSelect.PossibleValues.Count; i++)
                {
                    // Entry i of the selector looks up its frequency control by element i - 1 of
                    // MemoryPointFrequencies, since entry 0 is skipped.
                    TuningControl memoryFrequencyControl = mtm.GetTuningControlForControlId(MemoryPointFrequencies[i - 1]);
                    if (memoryFrequencyControl == null)
                    {
                        Log.LogInformation(string.Format("Couldn't get frequency for point {0}", i));
                        // One missing frequency abandons all labels: the loop stops and the plain
                        // selector below is used, leaving any frequencies already stored unused.
                        freqsRetrieved = false;
                        break;
                    }

                    _memoryPointFrequencies[i] = memoryFrequencyControl.ActiveValue.Display;
                }

                //Update point selection control with frequency for each point
                if (freqsRetrieved == false)
                {
                    _memoryPointSelectionControl = new RangeControlViewModel(sagvPointControlForPointSelect);
                }
                else
                {
                    _memoryPointSelectionControl = new RangeControlViewModel(sagvPointControlForPointSelect,
                    (display, index) =>
                    {
                        // Appends the frequency when one is stored for the entry index. For
                        // example, display "Point 2" at index 2 with frequency "4800" becomes
                        // "Point 2 (4800)", while index 0 is returned unchanged.
                        return _memoryPointFrequencies.ContainsKey(index) ? display + " (" + _memoryPointFrequencies[index] + ")" : display;
                    });
                }
                
                SagvPointSelectionVisibility = Visibility.Visible;
            }

            foreach (var control in sagvTimingControls)
            {
                PopulateSagvPointControls(control);
            }

            // A point with no controls stays collapsed and its list property stays null; otherwise
            // its controls are sorted by TuningOrder. The point lists and visibilities raise no
            // change notification, so they are fixed once construction ends.
            SagvPoint1Visibility = sagvPointControls[1].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (SagvPoint1Visibility == Visibility.Visible)
            SagvPoint1Controls = sagvPointControls[1].OrderBy(p => p.TuningOrder).ToList();
            SagvPoint2Visibility = sagvPointControls[2].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (SagvPoint2Visibility == Visibility.Visible)
            SagvPoint2Controls = sagvPointControls[2].OrderBy(p => p.TuningOrder).ToList();
            SagvPoint3Visibility = sagvPointControls[3].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (SagvPoint3Visibility == Visibility.Visible)
            SagvPoint3Controls = sagvPointControls[3].OrderBy(p => p.TuningOrder).ToList();
            SagvPoint4Visibility = sagvPointControls[4].Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (SagvPoint4Visibility == Visibility.Visible)
            SagvPoint4Controls = sagvPointControls[4].OrderBy(p => p.TuningOrder).ToList();
        }

        private void OnSagvPointUpdate(object sender, EventArgs e)
        {
            // The sender must be the selector TuningControl this handler was attached to. Both
            // displayed values are refreshed, and each raises its own change notification.
            var control = (TuningControl)sender;
            ActiveSagvPoint = control.ActiveValue.Display;
            ProposedSagvPoint = control.ProposedValue.Display;
        }

        private void PopulateSagvPointControls(TuningControl control)
        {
            uint controlId;
            // Controls are silently dropped if the Id is not an unsigned number, is not a point
            // timing control, or parses to a point index outside 1 to 4.
            if (uint.TryParse(control.Id, out controlId))
            {
                if (ControlIdHelper.IsMemoryPointTimingControl(controlId))
                {
                    ControlIdHelper.ParseMemoryPointTimingControlId(controlId, out var realTimeControl, out var pointIndex);
                    if (pointIndex > 0 && pointIndex < 5)
                    {
                        sagvPointControls[(int)pointIndex].Add(new RangeControlViewModel(control));
                    }
                }
            }
        }

        public List<RangeControlViewModel> SagvPoint1Controls { get; set; }
        public List<RangeControlViewModel> SagvPoint2Controls { get; set; }
        public List<RangeControlViewModel> SagvPoint3Controls { get; set; }
        public List<RangeControlViewModel> SagvPoint4Controls { get; set; }
        public Visibility SagvPoint1Visibility { get; set; }
        public Visibility SagvPoint2Visibility { get; set; }
        public Visibility SagvPoint3Visibility { get; set; }
        public Visibility SagvPoint4Visibility { get; set; }

        private string _proposedSagvPoint;
        /// <summary>
        /// The setter always notifies, even when the value is unchanged.
        /// </summary>
        public string ProposedSagvPoint
        {
            get
            {
                return _proposedSagvPoint;
            }
            set
            {
                _proposedSagvPoint = value;
                NotifyPropertyChanged("ProposedSagvPoint");
            }
        }
        private string _activeSagvPoint;
        public string ActiveSagvPoint
        {
            get
            {
                return _activeSagvPoint;
            }
            set
            {
                _activeSagvPoint = value;
                NotifyPropertyChanged("ActiveSagvPoint");
            }
        }

        protected override void DiscardChanges()
        {
            // resetting the values of a realtime control is handled at the manual tuning manager level
        }

        private void OnTuningStateChanged(object sender, EventArgs e)
        {
        }
    }
}
