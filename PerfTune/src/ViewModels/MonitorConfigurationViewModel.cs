/*
 * Backs a WPF monitor configuration panel. It mirrors the monitoring manager's font size,
 * temperature units and three colors as combo box indexes, lists the available monitors in sort
 * order, and sends the user's choices back to the manager. Combo boxes and sliders reach it
 * through tag objects that carry a property key and this view model, and UpdateValue acts on each
 * change according to that key. The manager's change events flow the other way: handlers recompute
 * the indexes and raise property change notifications so bound controls follow. The constructor
 * wires the events and builds the lists, and Initialize then fills Monitors.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Media;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.Interfaces;
using PerfTune.Utilities;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon.DataClasses;
using System.Windows;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// Implements the combo box and slider handler interfaces so the shared handler classes can
    /// call UpdateValue and MouseCaptureChanged on this instance.
    /// </summary>
    public class MonitorConfigurationViewModel : ViewModelBase<MonitorConfigurationViewModel>, IComboBoxViewModelHandler, ISliderViewModel
    {
        #region Static properties

        /// <summary>
        /// Attached flags set from markup. When a flag's value changes, the metadata callback of
        /// the matching handler class runs. The default is false.
        /// </summary>
        public static readonly DependencyProperty CheckBoxHandlerProperty =
            DependencyProperty.RegisterAttached("CheckBoxHandler", typeof(bool), typeof(MonitorConfigurationViewModel),
            new UIPropertyMetadata(false, CheckBoxViewModelHandler.Callback));

        public static readonly DependencyProperty ComboBoxHandlerProperty =
            DependencyProperty.RegisterAttached("ComboBoxHandler", typeof(bool), typeof(MonitorConfigurationViewModel),
            new UIPropertyMetadata(false, ComboBoxViewModelHandler.Callback));

        public static readonly DependencyProperty SliderHandlerProperty =
            DependencyProperty.RegisterAttached("SliderHandler", typeof(bool), typeof(MonitorConfigurationViewModel),
            new UIPropertyMetadata(false, SliderViewModelHandler.Callback));

        #endregion

        #region Private data members

        /// <summary>
        /// Keys carried in each tag's PropertyName and matched in UpdateValue's switch. A key with
        /// no case there causes no action.
        /// </summary>
        private const string MinimumThresholdKey = "MinimumThreshold";
        private const string MaximumThresholdKey = "MaximumThreshold";
        private const string FontSizeKey = "FontSize";
        private const string ColorKey = "ColorCombo";
        private const string DangerColorKey = "DangerColorCombo";
        private const string WarningColorKey = "WarningColorCombo";
        private const string TemperatureKey = "TemperatureCombo";

        /// <summary>
        /// May be null, in which case SortMonitors sorts on the calling thread instead of queuing
        /// on the dispatcher.
        /// </summary>
        Dispatcher dispatcher;

        IMonitoringManager monitoringManager;
        /// <summary>
        /// Parallel to Colors: entry i here is the color whose brush is Colors[i], so a combo box
        /// index selects from this list.
        /// </summary>
        List<Color> availableColors;

        #endregion

        #region Constructors

        public MonitorConfigurationViewModel(Dispatcher d)
        {
            dispatcher = d;

            monitoringManager = IoC.Resolve<IMonitoringManager>();
            Contract.Assert(monitoringManager != null, "monitoringManager must not be null");
            // These two handlers are attached before Monitors is created. The remaining three are
            // attached at the end of the constructor, after the indexes and colors they update
            // have been set.
            monitoringManager.OnNotifyOrderChanged += OnNotifyOrderChanged;
            monitoringManager.OnNotifySelectedConfigurationItemChanged += OnNotifySelectedConfigurationItemChanged;

            Monitors = new SortableObservableCollection<MonitorConfigurationItemViewModel>();

            // Each tag pairs a key with this instance so that a combo box change is routed back to
            // UpdateValue under that key.
            FontSizeTag = new ComboBoxChangedTag
            {
                PropertyName = FontSizeKey,
                ViewModel = this
            };

            ColorComboTag = new ComboBoxChangedTag
            {
                PropertyName = ColorKey,
                ViewModel = this
            };

            DangerColorComboTag = new ComboBoxChangedTag
            {
                PropertyName = DangerColorKey,
                ViewModel = this
            };

            WarningColorComboTag = new ComboBoxChangedTag
            {
                PropertyName = WarningColorKey,
                ViewModel = this
            };

            TemperatureComboTag = new ComboBoxChangedTag
            {
                PropertyName = TemperatureKey,
                ViewModel = this
            };

            MonitorValueFontSizes = new List<double>();

            // Offers sizes 9 through 20 inclusive, twelve entries. For example, a stored size of
            // 12 matches index 3 in the loop below.
            for (int i = 9; i < 21; ++i)
            {
                MonitorValueFontSizes.Add(i);
            }

            // The index stays at its default of 0 when the stored size is not in the list, for
            // example 8 or 24.
            for (int i = 0; i < MonitorValueFontSizes.Count; ++i)
            {
                if (MonitorValueFontSizes[i].Equals(monitoringManager.MonitorValueFontSize))
                {
                    MonitorValueFontSizeIndex = i;
                }
            }

            // Indexes 0 and 1 follow the order of TemperatureUnits, so Fahrenheit selects the
            // second entry.
            SelectedTemperatureIndex = 0;
            if (monitoringManager.MonitorAsFahrenheit)
            {
                SelectedTemperatureIndex = 1;
            }
            TemperatureUnits = new List<string>{"Celsius", "Fahrenheit"};

            MinimumThresholdTag = new SliderTag
            {
                PropertyName = MinimumThresholdKey,
                ViewModel = this
            };

            MaximumThresholdTag = new SliderTag
            {
                PropertyName = MaximumThresholdKey,
                ViewModel = this
            };

            IsMonitorLineVisible = true;
            
            // Builds Colors and the three color indexes from the color manager's list and the
            // monitoring manager's current colors.
            SetConfigurationColors();

            monitoringManager.OnMonitorVisibleChanged += OnMonitorVisibleChanged;
            monitoringManager.OnFontSizeChanged += OnFontSizeChanged;
            monitoringManager.OnTemperatureUnitsChanged += OnTemperatureUnitsChanged;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Raised without arguments after a reset to defaults and whenever the manager reports a
        /// visibility change.
        /// </summary>
        public event Action OnCheckChanged;

        /// <summary>
        /// These auto-properties raise no change notification on their own. Code that changes them
        /// after binding calls NotifyPropertyChanged with the property's name.
        /// </summary>
        public int SelectedTemperatureIndex { get; set; }
        public int SelectedWarningColorIndex { get; set; }
        public int SelectedDangerColorIndex { get; set; }
        public int SelectedColorIndex { get; set; }
        public bool IsMonitorLineVisible { get; set; }
        public List<KeyValuePair<string, SolidColorBrush>> Colors { get; set; }
        public List<double> MonitorValueFontSizes { get; set; }
        public List<string> TemperatureUnits { get; set; }
        public int MonitorValueFontSizeIndex { get; set; }
        public MonitorConfigurationItemViewModel SelectedItem { get; set; }

        public SortableObservableCollection<MonitorConfigurationItemViewModel> Monitors { get; set; }

        public ComboBoxChangedTag FontSizeTag { get; set; }

        public ComboBoxChangedTag ColorComboTag { get; set; }

        public ComboBoxChangedTag DangerColorComboTag { get; set; }

        public ComboBoxChangedTag WarningColorComboTag { get; set; }

        public ComboBoxChangedTag TemperatureComboTag { get; set; }

        public CheckBoxTag CheckBoxTag { get; set; }

        /// <summary>
        /// Copied from the selected monitor's minimum and maximum in
        /// OnNotifySelectedConfigurationItemChanged.
        /// </summary>
        public decimal SelectedMinimumValue { get; set; }

        public decimal SelectedMaximumValue { get; set; }

        public decimal SelectedMinimumThreshold { get; set; }

        public decimal SelectedMaximumThreshold { get; set; }

        public SliderTag MinimumThresholdTag { get; set; }

        public SliderTag MaximumThresholdTag { get; set; }

        public bool IsMonitoringRunning { get; set; }
        #endregion

        #region Methods

        public static bool GetCheckBoxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(CheckBoxHandlerProperty);
        }
        
        public static void SetCheckBoxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(CheckBoxHandlerProperty, value);
        }

        public static bool GetSliderHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(SliderHandlerProperty);
        }

        public static void SetSliderHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(SliderHandlerProperty, value);
        }

        public static bool GetComboBoxHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ComboBoxHandlerProperty);
        }

        public static void SetComboBoxHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ComboBoxHandlerProperty, value);
        }

        /// <summary>
        /// Fills Monitors while a wait cursor is shown.
        /// </summary>
        public void Initialize()
        {
            CursorManager.StartWaitCursor();
            LoadMonitors();
            CursorManager.StopWaitCursor();

            // Read once here; nothing in this class updates it afterward.
            IsMonitoringRunning = monitoringManager.IsRunning();
        }

        public void SelectAll()
        {
            CursorManager.StartWaitCursor();

            // Each item gets UpdateCheck with an empty name and true, and IsVisible is set to
            // match, so the check state and visibility agree.
            foreach (MonitorConfigurationItemViewModel viewModel in Monitors)
            {
                viewModel.UpdateCheck(string.Empty, true);
                viewModel.IsVisible = true;
            }

            CursorManager.StopWaitCursor();
        }

        public void SelectNone()
        {
            CursorManager.StartWaitCursor();

            foreach (MonitorConfigurationItemViewModel viewModel in Monitors)
            {
                // Same pass as SelectAll with false, which unchecks and hides every item.
                viewModel.UpdateCheck(string.Empty, false);
                viewModel.IsVisible = false;
            }

            CursorManager.StopWaitCursor();
        }

        /// <summary>
        /// Required by the slider interface; this class takes no action when mouse capture changes.
        /// </summary>
        public void MouseCaptureChanged(string propertyName, bool isCaptured)
        {

        }

        // revert changes to default setting
        public void RevertToDefaults()
        {
            // Both services are resolved on each call and are not kept as fields.
            IInputManager inputManager = IoC.Resolve<IInputManager>();
            IMessageBox messageBox = IoC.Resolve<IMessageBox>();

            Contract.Assert(messageBox != null, "messageBox must not be null");
            Contract.Assert(inputManager != null, "inputManager must not be null");

            bool? result = inputManager.MessageBoxYesNo(messageBox, "Reset defaults", "Are you sure you want to reset the monitors to defaults?", "Reset to defaults", "Cancel", false);

            // A null or false result cancels the reset and leaves all settings unchanged.
            if (result != true)
                return;

            // LoadMonitors only appends, so the old items are cleared first. The manager reset
            // runs before the reload and before SetConfigurationColors, so both read the default
            // values.
            Monitors.Clear();
            monitoringManager.ResetMonitorSettings();
            LoadMonitors();
            SetConfigurationColors();
            if (OnCheckChanged != null) OnCheckChanged();
        }

        public void UpdateValue(string propertyName, string selectedValue, object selectedTag, int selectedIndex)
        {
            // In the list-backed cases, the bounds checks ignore indexes outside the list, for
            // example -1 when a combo box has no selection.
            switch (propertyName)
            {
                case TemperatureKey:
                    {
                        var celsius = false;
                        if (selectedIndex == 1)
                        {
                            celsius = true;
                        }
                        monitoringManager.UpdateTemperatureUnits(celsius);
                        break;
                    }
                case FontSizeKey:
                    if (selectedIndex >= 0 && selectedIndex < MonitorValueFontSizes.Count)
                    {
                        double fontSize = MonitorValueFontSizes[selectedIndex];
                        UpdateFontSize(fontSize);
                    }
                    break;
                case ColorKey:
                    if (selectedIndex >= 0 && selectedIndex < availableColors.Count)
                    {
                        Color color = availableColors[selectedIndex];
                        UpdateMonitorColors(color);
                    }
                    break;
                case DangerColorKey:
                    if (selectedIndex >= 0 && selectedIndex < availableColors.Count)
                    {
                        Color color = availableColors[selectedIndex];
                        UpdateDangerColor(color);
                    }
                    break;
                case WarningColorKey:
                    if (selectedIndex >= 0 && selectedIndex < availableColors.Count)
                    {
                        Color color = availableColors[selectedIndex];
                        UpdateWarningColor(color);
                    }
                    break;
            }
        }

        /// <summary>
        /// Slider values for the threshold keys arrive here, and this class does not act on them.
        /// </summary>
        public void UpdateValue(string propertyName, double newValue)
        {

        }

        void LoadMonitors()
        {
            foreach (BasicMonitor curMonitor in monitoringManager.GetAvailableMonitors())
            {
                // Skips any monitor whose Id equals the string form of an entry in
                // MemoryTimingMonitors, so those monitors never appear in the list.
                if (!MonitorIdHelper.MemoryTimingMonitors.Contains(id => id.ToString() == curMonitor.Id))
                {
                    Monitors.Add(new MonitorConfigurationItemViewModel(curMonitor));
                }
            }

            // Sorting follows loading because items are added in the order the manager returns
            // them.
            SortMonitors();
        }

        void OnFontSizeChanged()
        {
            // Unlike the constructor, a size missing from the list leaves the previous index in
            // place, but the notification still fires.
            for (int i = 0; i < MonitorValueFontSizes.Count; ++i)
            {
                if (MonitorValueFontSizes[i].Equals(monitoringManager.MonitorValueFontSize))
                {
                    MonitorValueFontSizeIndex = i;
                }
            }
            NotifyPropertyChanged("MonitorValueFontSizeIndex");
        }

        void OnTemperatureUnitsChanged()
        {
            SelectedTemperatureIndex = 0;
            if (monitoringManager.MonitorAsFahrenheit)
            {
                SelectedTemperatureIndex = 1;
            }
            NotifyPropertyChanged("SelectedTemperatureIndex");
        }

        /// <summary>
        /// Visibility changes from the manager are passed on to OnCheckChanged subscribers.
        /// </summary>
        void OnMonitorVisibleChanged()
        {
            if (OnCheckChanged != null) OnCheckChanged();
        }

        void SetConfigurationColors()
        {
            // The fields are replaced with new lists on each call, so a reset rebuilds the color
            // choices from scratch.
            IColorManager colorManager = IoC.Resolve<IColorManager>();

            Colors = new List<KeyValuePair<string, SolidColorBrush>>();
            availableColors = new List<Color>();
            // GetConfigurationColors is called again on every pass, once for the loop bound and
            // once to read the element.
            for (int i = 0; i < colorManager.GetConfigurationColors().Count; ++i)
            {
                Color color = colorManager.GetConfigurationColors()[i];
                SolidColorBrush brush = new SolidColorBrush(color);
                KeyValuePair<string, SolidColorBrush> item = new KeyValuePair<string, SolidColorBrush>(color.ToString(), brush);
                Colors.Add(item);
                availableColors.Add(color);

                // Colors are matched by their string form, which for a WPF Color is its #AARRGGBB
                // hex text, so values with equal channels match. If no entry matches, the index
                // keeps its earlier value.
                if (monitoringManager.MonitorColor.ToString() == color.ToString())
                {
                    SelectedColorIndex = i;
                }

                if (monitoringManager.MonitorWarningColor.ToString() == color.ToString())
                {
                    SelectedWarningColorIndex = i;
                }

                if (monitoringManager.MonitorDangerColor.ToString() == color.ToString())
                {
                    SelectedDangerColorIndex = i;
                }
            }

            // These are raised after the loop so that each index notifies once, with its final
            // value.
            NotifyPropertyChanged("SelectedColorIndex");
            NotifyPropertyChanged("SelectedWarningColorIndex");
            NotifyPropertyChanged("SelectedDangerColorIndex");
        }

        void UpdateFontSize(double fontSize)
        {
            monitoringManager.UpdateFontSize(fontSize);
        }

        void UpdateMonitorColors(Color color)
        {
            monitoringManager.UpdateMonitorColors(color);
        }

        void UpdateDangerColor(Color color)
        {
            monitoringManager.UpdateDangerColor(color);
        }

        void UpdateWarningColor(Color color)
        {
            monitoringManager.UpdateWarningColor(color);
        }

        /// <summary>
        /// The manager reports an order change, and the list is sorted again by each item's
        /// SortOrder.
        /// </summary>
        void OnNotifyOrderChanged(object sender, EventArgs e)
        {
            SortMonitors();
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Not an issue")]
        void SortMonitors()
        {
            if (dispatcher != null)
            {
                // The sort is queued on the dispatcher and runs after this call returns. Items are
                // sorted in ascending SortOrder.
                dispatcher.BeginInvoke(
                (ThreadStart)(() => Monitors.Sort(p => p.SortOrder, ListSortDirection.Ascending)),
                null);
            }
            else
            {
                Monitors.Sort(p => p.SortOrder, ListSortDirection.Ascending);
            }
        }

        /// <summary>
        /// Marks only the monitor whose Id matches as selected and clears the flag on all others.
        /// If no Id matches, every item is cleared and SelectedItem keeps its previous value.
        /// </summary>
        void OnNotifySelectedConfigurationItemChanged(object sender, string monitorId)
        {
            foreach (MonitorConfigurationItemViewModel viewModel in Monitors)
            {
                if (viewModel.Id == monitorId)
                {
                    viewModel.IsSelected = true;
                    SelectedItem = viewModel;
                    // The range comes from the chosen monitor so the sliders can be bound to that
                    // monitor's limits.
                    SelectedMinimumValue = viewModel.MonitorMinimum;
                    SelectedMaximumValue = viewModel.MonitorMaximum;
                    NotifyPropertyChanged("SelectedMinimumValue");
                    NotifyPropertyChanged("SelectedMaximumValue");
                    // The threshold notifications are raised even though those properties are not
                    // changed here, so bindings read their current values again.
                    NotifyPropertyChanged("SelectedMaximumThreshold");
                    NotifyPropertyChanged("SelectedMinimumThreshold");
                    NotifyPropertyChanged("SelectedItem");
                }
                else
                {
                    viewModel.IsSelected = false;
                }
            }
        }
        #endregion
    }
}
