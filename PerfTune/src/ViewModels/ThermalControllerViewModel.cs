/*
 * Builds the view model for one fan controller. It takes the controller's color from the cooling
 * manager and collects the fan names listed by the controller's tuning controls. Each settable
 * Range or Checkbox control is wrapped in its own view model, ordered minimum, maximum, then off.
 * A MouseMoveTag pointing back at this instance lets the attached MouseMoveHandler property route
 * mouse events here, and MouseEnter raises OnActivateController with the controller id so a
 * listener can highlight it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    public class ThermalControllerViewModel : ViewModelBase<ThermalControllerViewModel>,IMouseMoveViewModelHandler
    {
        public event Action<string> OnActivateController;

        public static readonly DependencyProperty MouseMoveHandlerProperty;


        static ThermalControllerViewModel()
        {
            // Registers the attached bool MouseMoveHandler with default false; a change of the
            // value triggers MouseMoveViewModelHandler.Callback.
            MouseMoveHandlerProperty = DependencyProperty.RegisterAttached("MouseMoveHandler", typeof(Boolean), typeof(ThermalControllerViewModel), new System.Windows.UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));
        }

        public static bool GetMouseMoveHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseMoveHandlerProperty);
        }

        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseMoveHandlerProperty, value);
        }


        public MouseMoveTag MouseTag { get; private set; }

        public List<ManualControlViewModelBase> Controls { get; set; }

        public string Id { get; private set; }

        public string DisplayName { get; private set; }

        public string FanNames { get; private set; }

        public Color FanNameColor { get; private set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public ThermalControllerViewModel(string controllerId, string zoneId)
        {
            this.Id = controllerId;
            this.MouseTag = new MouseMoveTag
            {
                PropertyName = "Mouse",
                ViewModel = this
            };

            ICoolingManager coolingManager = IoC.Resolve<ICoolingManager>();
            PerfTuneCommon.Error.Check(coolingManager != null, "Cooling manager was null in ThermanControllerViewModel");
            
            // Only the part of controllerId after the last dot is passed, e.g. "Board.FanA" gives
            // "FanA"; zoneId is passed unchanged.
            Color curColor = coolingManager.GetControllerColor(controllerId.Split('.').Last(), zoneId);
            this.FanNameColor = curColor;

            IManualTuningManager manualTuningManager = IoC.Resolve<IManualTuningManager>();
            PerfTuneCommon.Error.Check(manualTuningManager != null, "Manual tuning manager was null in ThermalControllerViewModel");

            this.Controls = new List<ManualControlViewModelBase>();


            // Setup the fan names in the control
            HashSet<string> fanSet = new HashSet<string>();
            // RelatedFans holds comma-separated names. Distinct removes repeated whole strings,
            // and the HashSet below removes repeated single names across them. Names are split
            // without trimming, so "A, B" yields "A" and " B".
            var fanLine = manualTuningManager.GetControls()
                .Where(p => p.Category == controllerId)
                .Select(p => p.RelatedFans)
                .Distinct()
                .Where(p=>p!=null)
                .ToList<string>();
            fanLine.ForEach(p =>
                {
                    string x = p;
                    var fanSplit = x.Split(',').ToList();
                    fanSplit.ForEach(z =>
                        {
                            fanSet.Add(z);
                        });
                });
            
            var controls = manualTuningManager.GetControls()
                        .Where(p => p.Category == controllerId)
                        .Where(p => p.IsSettable == true);

            // Later checks win, so an Id containing both MIN and OFF ends with SortOrder 3; Ids
            // matching none of the three keep their existing SortOrder.
            foreach (var curControl in controls)
            {
                if( curControl.Id.Contains("MIN") )
                    curControl.SortOrder =1;
                if (curControl.Id.Contains("MAX"))
                    curControl.SortOrder = 2;
                if (curControl.Id.Contains("OFF"))
                    curControl.SortOrder = 3;
            }

            // OrderBy re-runs the deferred query and is a stable sort, so controls with equal
            // SortOrder keep the manager's order.
            controls = controls.OrderBy(p => p.SortOrder);
            foreach (TuningControl curControl in controls)
            {

                // Only Range and Checkbox controls get a view model. Other types are not shown.
                switch (curControl.ControlType)
                {
                    case ControlType.Range:
                        this.Controls.Add(new RangeControlViewModel(curControl));
                        break;

                    case ControlType.Checkbox:
                        this.Controls.Add(new CheckboxControlViewModel(curControl));
                        break;

                    default:
                        break;
                }
            }

            // Update the name
            string[] controllerSplit = controllerId.Split('.');
            // Shows only the last dot segment, e.g. "Board.FanA" becomes "Controller: FanA".
            DisplayName = "Controller: ";
            DisplayName += controllerSplit.Last();

            // Associated fans
            int fanCount = 0;
            // FanNames starts null, and concatenating null gives an empty string, so fans A then B
            // produce " A" and then " A, B". The order follows HashSet enumeration.
            foreach( var curFanName in fanSet)
            {
                if (fanCount++ > 0)
                    FanNames += ",";
                FanNames = FanNames + " " + curFanName;
            }
        }




        public void MouseEnter(string propertyName)
        {
            if (OnActivateController != null)
                this.OnActivateController(this.Id);
          
        }

        /// <summary>
        /// Leave and move events are accepted from the handler but ignored; only MouseEnter
        /// activates the controller.
        /// </summary>
        public void MouseLeave(string propertyName)
        {
            return;
        }

        public void MouseMove(string propertyName, object sender, MouseEventArgs e)
        {
            return;
        }
    }
}
