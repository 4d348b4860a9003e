/*
 * Backs one trend line's row in a trend configuration list, showing its name, enabled state,
 * colour choice and up/down reorder buttons. Each control reaches this object through a tag that
 * carries the view model and a property name, and attached boolean properties whose change
 * callbacks are the shared handler classes. User edits go to ITrendManager through UpdateValue,
 * UpdateCheck and ButtonClick. Changes on the TrendLine itself come back through its
 * PropertyChanged event and are raised again as this view model's notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon;

namespace PerfTune.ViewModels.Trend
{
    public class TrendConfigItemViewModel : ViewModelBase<TrendConfigItemViewModel>, IComboBoxViewModelHandler, ICheckBoxViewModel, IMouseMoveViewModelHandler, IButtonViewModel
    {
        private ITrendManager trendManager;
        private TrendLine trendLine;
        /// <summary>
        /// Stays 0 when the line's colour matches none of the configured colours, so the first
        /// colour is shown as selected.
        /// </summary>
        private int selectedColorIndex = 0;
        private bool isMouseOver = false;

        public TrendConfigItemViewModel(TrendLine trend)
        {
            // The tag names given here are the propertyName values the handler methods below
            // receive, and ButtonClick matches "Up" and "Down" against them.
            CheckBoxTag = new CheckBoxTag() { Property = "CheckBox", ViewModel = this };
            MouseTag = new MouseMoveTag() { PropertyName = "MouseMove", ViewModel = this };
            UpButtonTag = new ButtonTag() { PropertyName = "Up", ViewModel = this };
            DownButtonTag = new ButtonTag() { PropertyName = "Down", ViewModel = this };
            ComboTag = new ComboBoxChangedTag()
            {
                PropertyName = "Combo",
                ViewModel = this
            };
            trendLine = trend;
            DisplayName = trend.Name;
            // For example, a trend with Id "cpu" gets the UI automation id "TrendConfig:cpu", so
            // each row can be told apart by its id.
            TrendAutomationId = StringHelpers.FormatNeutral("TrendConfig:{0}", trend.Id);
            TrendNameAutomationId = StringHelpers.FormatNeutral("TrendName:{0}", trend.Id);
            TrendColorAutomationId = StringHelpers.FormatNeutral("TrendColor:{0}", trend.Id);
            TrendUpAutomationId = StringHelpers.FormatNeutral("TrendUp:{0}", trend.Id);
            TrendDownAutomationId = StringHelpers.FormatNeutral("TrendDown:{0}", trend.Id);

            // An empty format string is only logged; construction continues with it unchanged.
            if (string.IsNullOrEmpty(trend.FormatString))
            {
                Logging.LogError("Empty format string found for id: " + trend.Id);
            }
            var cm = IoC.Resolve<IColorManager>();

            AvailableColors = new List<KeyValuePair<string, System.Windows.Media.SolidColorBrush>>();
            trendManager = IoC.Resolve<ITrendManager>();
            // Colours are compared by their ToString text, so a configured colour counts as a
            // match only when its text equals the line's.
            var lineColor = trendLine.LineColor.ToString();
            // AvailableColors is filled in the manager's order, so index i here means the same
            // colour as selectedIndex in UpdateValue. When several entries match, the last one
            // found wins.
            for (int i = 0; i < cm.GetConfigurationColors().Count; ++i)
            {
                var c = cm.GetConfigurationColors()[i];
                var pair = new KeyValuePair<string, System.Windows.Media.SolidColorBrush>(c.ToString(), new SolidColorBrush(c));
                if (c.ToString() == lineColor)
                {
                    selectedColorIndex = i;
                    NotifyPropertyChanged("SelectedColorIndex");
                }
                AvailableColors.Add(pair);
            }
            // Attaching this handler lets changes made to the TrendLine elsewhere reach the bound
            // view through OnPropertyChanged.
            trendLine.PropertyChanged += OnPropertyChanged;
        }
        public string TrendAutomationId { get; private set; }
        public string TrendNameAutomationId { get; private set; }
        public string TrendColorAutomationId { get; private set; }
        public string TrendUpAutomationId { get; private set; }
        public string TrendDownAutomationId { get; private set; }
        public string Id
        {
            get
            {
                return trendLine.Id;
            }
        }

        public ComboBoxChangedTag ComboTag
        {
            get;
            set;
        }

        public ButtonTag UpButtonTag { get; private set; }
        public ButtonTag DownButtonTag { get; private set; }

        public MouseMoveTag MouseTag { get; private set; }

        public CheckBoxTag CheckBoxTag { get; private set; }

        /// <summary>
        /// The setter stores the index without notifying or recolouring the line; the real colour
        /// change goes through UpdateValue.
        /// </summary>
        public int SelectedColorIndex
        {
            get
            {
                return selectedColorIndex;
            }
            set
            {
                selectedColorIndex = value;
            }
        }
        public List<KeyValuePair<string, System.Windows.Media.SolidColorBrush>> AvailableColors { get; private set; }
        public bool IsMouseOver
        {
            get { return isMouseOver; }
            set { isMouseOver = value; NotifyPropertyChanged("IsMouseOver"); }
        }

        public int SortOrder
        {
            get { return trendLine.SortOrder; }
        }

        /// <summary>
        /// Writes go straight to the TrendLine and skip the trend manager, unlike UpdateCheck,
        /// which goes through UpdateTrendEnabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return trendLine.IsEnabled;
            }
            set
            {
                trendLine.IsEnabled = value;
            }
        }

        public string DisplayName { get; private set; }

        /// <summary>
        /// WPF runs each handler's Callback when XAML sets one of these attached bools on a control
        /// away from its default of false.
        /// </summary>
        public static readonly DependencyProperty ButtonClickHandlerProperty =
            DependencyProperty.RegisterAttached("ButtonClickHandler", typeof(bool), typeof(TrendConfigItemViewModel),
              new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));
        public static bool GetComboBoxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ComboBoxHandlerProperty);
        }

        public static void SetComboBoxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ComboBoxHandlerProperty, value);
        }

        public static readonly DependencyProperty ComboBoxHandlerProperty =
            DependencyProperty.RegisterAttached("ComboBoxHandler", typeof(bool), typeof(TrendConfigItemViewModel),
              new UIPropertyMetadata(false, ComboBoxViewModelHandler.Callback));
        public static bool GetButtonClickHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonClickHandlerProperty);
        }

        public static void SetButtonClickHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonClickHandlerProperty, value);
        }

        public static readonly DependencyProperty CheckBoxHandlerProperty =
            DependencyProperty.RegisterAttached("CheckBoxHandler", typeof(bool), typeof(TrendConfigItemViewModel),
              new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));
        public static bool GetCheckBoxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(CheckBoxHandlerProperty);
        }

        public static void SetCheckBoxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(CheckBoxHandlerProperty, value);
        }

        public static readonly DependencyProperty MouseMoveHandlerProperty =
            DependencyProperty.RegisterAttached("MouseMoveHandler", typeof(bool), typeof(TrendConfigItemViewModel),
                new UIPropertyMetadata(false, MouseMoveViewModelHandler.Callback));
        public static bool GetMouseMoveHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(MouseMoveHandlerProperty);
        }

        public static void SetMouseMoveHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(MouseMoveHandlerProperty, value);
        }

        public void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex)
        {
            var cm = IoC.Resolve<IColorManager>();
            // The range check drops -1, which means nothing is selected, and any index past the
            // list. For example, with five colours index 2 is applied and index 5 is ignored.
            if (selectedIndex >= 0 && selectedIndex < cm.GetConfigurationColors().Count)
            {
                Color color = cm.GetConfigurationColors()[selectedIndex];
                trendManager.UpdateTrendColor(trendLine.Id, color);
                // The index is stored and announced only after the manager has been told about the
                // new colour.
                selectedColorIndex = selectedIndex;
                NotifyPropertyChanged("SelectedColorIndex");
            }
        }

        public void UpdateCheck(string propertyName, bool isChecked)
        {
            // The wait cursor stays up while the manager enables or disables the trend.
            CursorManager.StartWaitCursor();
            trendManager.UpdateTrendEnabled(trendLine.Id, isChecked);
            CursorManager.StopWaitCursor();
        }

        public void MouseEnter(string propertyName)
        {
            // IsMouseOver raises its own change notification, so the view updates on hover without
            // extra calls.
            IsMouseOver = true;
        }

        public void MouseLeave(string propertyName)
        {
            IsMouseOver = false;
        }

        public void MouseMove(string propertyName, object sender, MouseEventArgs e)
        {
        }

        public void ButtonClick(string propertyName)
        {
            // "Up" moves the trend by -1 and "Down" by 1 through MoveTrend; any other name does
            // nothing.
            switch (propertyName)
            {
                case "Up":
                    Move(-1);
                    break;
                case "Down":
                    Move(1);
                    break;
            }
        }

        private void Move(int direction)
        {
            IoC.Resolve<ITrendManager>().MoveTrend(trendLine.Id, direction);
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Model property names are mapped to this view model's names. A "LineColor" change
            // re-announces SelectedColorIndex without recomputing the field, so the value read
            // back is whatever the constructor or UpdateValue last stored. Other names are
            // ignored.
            switch (e.PropertyName)
            {
                case "IsEnabled":
                    NotifyPropertyChanged("IsEnabled");
                    break;
                case "LineColor":
                    NotifyPropertyChanged("SelectedColorIndex");
                    break;
            }
        }
    }
}
