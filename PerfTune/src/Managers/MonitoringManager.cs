/*
 * Ties the monitoring dashboard's state together. It caches the monitor list from IMonitoringModel
 * and merges in the visibility and sort order saved in IMonitorSettings. Display preferences
 * (value font size, normal, warning and danger colours, Fahrenheit) are kept in IStateManager. The
 * constructor resolves its services and runs Initialize, which loads the preferences, resolves the
 * colour manager and starts the model; every other method assumes those fields are set. Each
 * change writes its setting and then raises the matching Action event so views can refresh, and on
 * shutdown the monitor order and visibility are saved before the model is stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;

namespace PerfTune.Managers
{
    // Manages monitoring dashboard tab.

    public class MonitoringManager : IMonitoringManager, IShutdown
    {
        #region Constent Strings for Save State

        /// <summary>
        /// Keys for values stored in IStateManager. The colour keys hold Color.ToString() text and
        /// are deleted whenever the colour equals its default.
        /// </summary>
        public const String MonitorWarningColorKey = "MonitorWarningColor";
        public const String MonitorDangerColorKey = "MonitorDangerColor";
        private const String MonitorValueFontSizeKey = "MonitorValueFontSize";
        private const String MonitorColorKey = "MonitorColor";
        private const String MonitorLineVisibleKey = "MonitorLineVisible";

        /// <summary>
        /// Holds Boolean.ToString() text, which Initialize compares with Boolean.TrueString.
        /// </summary>
        private const String MonitorFahrenheitKey = "MonitorFahrenheit";

        #endregion

        #region Members

        private IColorManager colorManager;
        private IMonitorSettings monitorSettings;
        private IMonitoringModel monitorModel;
        /// <summary>
        /// Null until GetAvailableMonitors builds it, and ReloadMonitors sets it back to null to
        /// force a rebuild. GetMonitorById and UpdateMonitorVisibility read it without a null
        /// check, so the list must be built before they are called.
        /// </summary>
        private List<ISortableItem> monitors;
        private IStateManager savedSettings;
        private IInputManager inputManager;
        private IMessageBox messageBox;
        private INativeMethodsWrapper wrapper;
        /// <summary>
        /// Guards Initialize so the preference loading, Start and event subscriptions run only once
        /// per instance.
        /// </summary>
        private bool initialized = false;

        #endregion

        #region Delegates and Events

        /// <summary>
        /// Raised by MoveMonitor after the new order has been saved.
        /// </summary>
        public event NotifyOrderChanged OnNotifyOrderChanged;

        /// <summary>
        /// This event is called when a monitor item's configuration item is selected
        /// </summary>
        public event NotifySelectedConfigurationItemChanged OnNotifySelectedConfigurationItemChanged;

        public event Action OnFontSizeChanged;

        /// <summary>
        /// Raised by all three colour setters and by ResetMonitorSettings, with no indication of
        /// which colour changed.
        /// </summary>
        public event Action OnMonitorColorChanged;

        /// <summary>
        /// Raised once per UpdateMonitorVisibility call, so ReloadMonitors raises it once for each
        /// monitor.
        /// </summary>
        public event Action OnMonitorVisibleChanged;

        public event Action OnTemperatureUnitsChanged;

        /// <summary>
        /// Raised from the model's OnMonitorStateChanged. The bool the model passes is not
        /// forwarded.
        /// </summary>
        public event Action OnMonitorStateChange;

        public event Action OnMonitorStop;

        public event Action OnMonitorStart;

        #region Properties

        public double MonitorValueFontSize { get; private set; }

        public System.Windows.Media.Color MonitorColor { get; private set; }

        public System.Windows.Media.Color MonitorDangerColor { get; private set; }

        public System.Windows.Media.Color MonitorWarningColor { get; private set; }

        public bool MonitorAsFahrenheit { get; set; }

        // Is the popup message enabled?
        public bool MonitorMessageDisplay { get; set; }

        #endregion

        

        #endregion

        #region Constructors 

        public MonitoringManager()
        {
            // Each service is resolved from IoC here. The colour manager is resolved later, in
            // Initialize.
            monitorModel = IoC.Resolve<IMonitoringModel>();
            Contract.Assert(monitorModel != null, "monitorModel must not be null");

            monitorSettings = IoC.Resolve<IMonitorSettings>();
            Contract.Assert(monitorSettings != null, "monitorSettings must not be null");

            inputManager = IoC.Resolve<IInputManager>();
            Contract.Assert(inputManager != null, "inputManager must not be null");

            messageBox = IoC.Resolve<IMessageBox>();
            Contract.Assert(messageBox != null, "messageBox must not be null");

            savedSettings = IoC.Resolve<IStateManager>();
            Contract.Assert(savedSettings != null, "savedSettings must not be null");

            wrapper = new NativeMethodsWrapper();
            Contract.Assert(wrapper != null,"wrapper must not be null");

            // Set before Initialize runs. InformMonitorStateChange also sets it back to true on
            // every model state change.
            MonitorMessageDisplay = true;

            Initialize();
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            monitorModel.Start();
        }

        public void Stop()
        {
            monitorModel.Stop();
        }

        // Starts the monitor polling.
        public void StartMonitorPolling()
        {
            monitorModel.StartMonitorPolling();
            if (OnMonitorStart != null)
            {
                // Raised only after the model call returns, so a throwing StartMonitorPolling
                // raises no event.
                OnMonitorStart();
            }
        }

        // Stops the monitor polling
        public void StopMonitorPolling()
        {
            monitorModel.StopMonitorPolling();
            if (OnMonitorStop != null)
            {
                OnMonitorStop();
            }
        }

        // Monitors are ready to be displayed. 
        public Boolean MonitorsReady()
        {
            return monitorModel.MonitorsReady();
        }

        // Updates the interval at which we poll the monitors
        public void UpdateMonitorPeriod(int period)
        {
            monitorModel.UpdateMonitorPollingPeriod(period);
        }

        public void UpdateLoggingStatus(bool isDisable)
        {
            monitorModel.UpdateLoggingStatus(isDisable);
        }

        // Sets the active monitor control ids.
        public void SetActiveMonitorControlIds(List<String> controlIds)
        {
            monitorModel.SetActiveMonitorControlIds(controlIds);
        }

        /// <summary>
        /// Called to update monitoring logging option
        /// </summary>
        public void UpdateMonitorLoggingStatus(Boolean ifEnable)
        {
            monitorModel.SetMonitorLoggingStatus(ifEnable);
        }

        /// <summary>
        /// Gets monitoring status
        /// </summary>
        public Boolean IsRunning()
        {
            //returns whether the backgroupd thread for updating the monitors is still running or not
            return monitorModel.IsRunning();
        }

        /// <summary>
        /// Returns everything to defaults. It reloads the saved monitor records, rebuilds the list,
        /// and sets font size 14.0 and the colour manager's default colours in memory. Temperature
        /// goes through UpdateTemperatureUnits(false), so Celsius is also saved and
        /// OnTemperatureUnitsChanged is raised. The font and colour events follow.
        /// </summary>
        public void ResetMonitorSettings()
        {
            monitorSettings.Reload();

            // Rebuilds the list from the reloaded records and writes each monitor's state back,
            // raising OnMonitorVisibleChanged once per monitor.
            ReloadMonitors();


            MonitorValueFontSize = 14.0;

            MonitorColor = colorManager.GetDefaultColor(DefaultColorKey.Monitors);

            MonitorDangerColor = colorManager.GetDefaultColor(DefaultColorKey.MonitorDanger);

            MonitorWarningColor = colorManager.GetDefaultColor(DefaultColorKey.MonitorWarning);

            UpdateTemperatureUnits(false);

            if (OnFontSizeChanged != null)
            {
                OnFontSizeChanged();
            }

            if (OnMonitorColorChanged != null)
            {
                OnMonitorColorChanged();
            }
        }

        /// <summary>
        /// Writes each cached monitor's id, sort order and visibility. Does nothing if the list was
        /// never built.
        /// </summary>
        public void SaveState()
        {
            if (monitors == null)
            {
                   return;
            }
               

            foreach (var monitor in monitors)
            {
                var item = monitor as BasicMonitor;
                monitorSettings.UpdateMonitorState(new MonitorState
                {
                    Id = item.Id,
                    SortOrder = item.SortOrder,
                    Visible = item.Visible
                });
            }
        }

        #region Update methods

        // Toggles between Celsius and Fahrenheit for temperature displays.
        public void UpdateTemperatureUnits(Boolean useFahrenheit)
        {
            MonitorAsFahrenheit = useFahrenheit;

            // Persisted as "True" or "False", the same text Initialize compares with
            // Boolean.TrueString.
            savedSettings.UpdateState(MonitorFahrenheitKey, useFahrenheit.ToString());

            monitorModel.UpdateTemperatureUnits(useFahrenheit);

            if (OnTemperatureUnitsChanged != null)
            {
                OnTemperatureUnitsChanged();
            }
        }

        // Updates monitoring colors
        public void UpdateMonitorColors(Color color)
        {
            MonitorColor = color;

            // A colour equal to the default is removed from saved state instead of written. On the
            // next load GetMonitorColor finds no value and falls back to the colour manager's
            // default.
            if (colorManager.GetDefaultColor(DefaultColorKey.Monitors).Equals(color))
            {
                savedSettings.DeleteState(MonitorColorKey);
            }
            else
            {
                // Color.ToString() gives "#AARRGGBB" text, which ColorConverter.ConvertFromString
                // in GetMonitorColor parses back.
                savedSettings.UpdateState(MonitorColorKey, color.ToString());
            }

            if (OnMonitorColorChanged != null)
            {
                OnMonitorColorChanged();
            }
        }

        public void UpdateWarningColor(Color color)
        {
            MonitorWarningColor = color;

            // Follows the same default-or-save rule as UpdateMonitorColors, under
            // MonitorWarningColorKey.
            if (colorManager.GetDefaultColor(DefaultColorKey.MonitorWarning).Equals(color))
            {
                savedSettings.DeleteState(MonitorWarningColorKey);
            }
            else
            {
                savedSettings.UpdateState(MonitorWarningColorKey, color.ToString());
            }

            if (OnMonitorColorChanged != null)
            {
                OnMonitorColorChanged();
            }
        }

        public void UpdateDangerColor(Color color)
        {
            MonitorDangerColor = color;

            // Follows the same default-or-save rule, under MonitorDangerColorKey.
            if (colorManager.GetDefaultColor(DefaultColorKey.MonitorDanger).Equals(color))
            {
                savedSettings.DeleteState(MonitorDangerColorKey);
            }
            else
            {
                savedSettings.UpdateState(MonitorDangerColorKey, color.ToString());
            }

            if (OnMonitorColorChanged != null)
            {
                OnMonitorColorChanged();
            }
        }

        public void UpdateFontSize(double fontSize)
        {
            MonitorValueFontSize = fontSize;

            // Invariant culture matches the parse in Initialize. For example, 12.5 is stored as
            // "12.5" even where the local decimal mark is a comma.
            savedSettings.UpdateState(MonitorValueFontSizeKey, fontSize.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (OnFontSizeChanged != null)
            {
                OnFontSizeChanged();
            }
        }

        #endregion

        /// <summary>
        /// This is called when a configuration item for a monitor is selected
        /// </summary>
        /// <param name="monitorId"></param>
        public void SelectConfigurationItem(String monitorId)
        {
            if (OnNotifySelectedConfigurationItemChanged != null)
            {
                OnNotifySelectedConfigurationItemChanged(this, monitorId);
            }
        }

        /// <summary>
        /// Moves the monitor display position in the given direction
        /// </summary>
        public void MoveMonitor(String monitorId, int direction)
        {
            // SortManager.Move returns the items to persist. Each one's sort order and visibility
            // is written back before listeners are told the order changed.
            List<ISortableItem> updatedContainerList = SortManager.Move(monitors, monitorId, direction);

            foreach (BasicMonitor item in updatedContainerList)
            {
                monitorSettings.UpdateMonitorState(new MonitorState
                {
                    Id = item.Id,
                    SortOrder = item.SortOrder,
                    Visible = item.Visible
                });
            }

            if (OnNotifyOrderChanged != null)
            {
                OnNotifyOrderChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Removes and recreates the monitor list
        /// </summary>
        public void ReloadMonitors()
        {
            // Clearing the cache makes GetAvailableMonitors rebuild from the model and the saved
            // records instead of returning the old list.
            monitors = null;

            GetAvailableMonitors();

            // Refreshes each monitor's display and writes its state. This also saves the hidden,
            // appended positions given to monitors that had no saved record.
            monitors.ForEach(p => UpdateMonitorVisibility(this, p.Id));
        }

        public BasicMonitor GetMonitorById(String id)
        {
            // Returns null when no monitor has the id. The instance created here is always
            // replaced by the FirstOrDefault result.
            BasicMonitor result = new BasicMonitor();

            result = (BasicMonitor)monitors.FirstOrDefault(mon => mon.Id == id);

            return result;
        }

        public List<BasicMonitor> GetAvailableMonitors()
        {
            if (monitors == null)
            {
                // Built once per cache lifetime. Each model item is kept as ISortableItem so
                // SortManager can reorder it.
                monitors = monitorModel.GetAvailableMonitors().Select(p => p as ISortableItem).ToList();

                List<ISortableItem> monitorsNotInDatabase = new List<ISortableItem>();

                foreach (var monitorItem in monitors)
                {
                    if (monitorItem is BasicMonitor)
                    {
                        // A monitor with a saved record takes that record's sort order and
                        // visibility. The rest are collected so they can be placed after every
                        // existing position.
                        MonitorState savedMonitor = monitorSettings.GetMonitorState((monitorItem as BasicMonitor).Id);

                        if (savedMonitor == null)
                        {
                            monitorsNotInDatabase.Add(monitorItem);

                            continue;
                        }

                        (monitorItem as BasicMonitor).SortOrder = savedMonitor.SortOrder;
                        (monitorItem as BasicMonitor).Visible = savedMonitor.Visible;
                    }
                }
                int nextNewMonitorNumber = 0;
                // Max throws on an empty sequence, so the starting number stays 0 when the model
                // has no monitors.
                if (monitors.Count > 0)
                {
                    // The maximum covers every monitor, saved or not, so new positions start above
                    // all current ones. With sort orders 1 to 5, the first new monitor gets 6.
                    nextNewMonitorNumber = monitors.Max(p => p.SortOrder);
                }

                // Unsaved monitors with these ids are numbered before the other unsaved ones, and
                // both groups start hidden. For example, with a maximum of 5 and unsaved monitors
                // "22", another id, then "1003" in model order: "22" gets 6, "1003" gets 7 and the
                // other gets 8, all with Visible false.
                List<ISortableItem> inactiveMonitorsNotInDatabase = monitorsNotInDatabase.Where(item =>
                    item.Id == "3"  ||
                    item.Id == "22"  ||
                    item.Id == "23"  ||
                    item.Id == "1003"  ||
                    item.Id == "1013"
                ).ToList();

                foreach (var inactiveMonitor in inactiveMonitorsNotInDatabase)
                {
                    var item = inactiveMonitor as BasicMonitor;
                    if (item != null)
                    {
                        item.Visible = false;
                        item.SortOrder = ++nextNewMonitorNumber;
                    }
                    // Removed from the first list so the loop below does not number them a second
                    // time.
                    monitorsNotInDatabase.Remove(inactiveMonitor);
                }

                foreach (var monitorItem in monitorsNotInDatabase)
                {
                    var item = monitorItem as BasicMonitor;
                    if (item != null)
                    {
                        item.Visible = false;
                        item.SortOrder = ++nextNewMonitorNumber;
                    }
                }
            }

            // Entries that are not BasicMonitor come out as null in the returned list.
            var monitorList = monitors.Select(p => p as BasicMonitor).ToList();

            return monitorList;
        }

        /// <summary>
        /// An unknown id skips the update but still raises OnMonitorVisibleChanged. The monitor's
        /// current Visible value is persisted as it is; this method does not change it.
        /// </summary>
        public void UpdateMonitorVisibility(object sender, String monitorId)
        {
            var control = (monitors.FirstOrDefault(p => p.Id == monitorId) as BasicMonitor);

            if (control != null)
            {
                control.UpdateDisplay();
                monitorSettings.UpdateMonitorState(new MonitorState
                {
                    Id = control.Id,
                    SortOrder = control.SortOrder,
                    Visible = control.Visible
                });
            }

            if (OnMonitorVisibleChanged != null)
            {
                OnMonitorVisibleChanged();
            }
        }

        #endregion

        #region Implementation of Interface Methods and Events

        public void PerformShutdown()
        {
            // Saving first keeps the order and visibility, since the model is stopped right after.
            SaveState();

            Stop();
        }

        #endregion

        #region Private Methods

        // One time initialization of class.
        private void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;

            // A missing or empty font size falls back to 14.0, the same value ResetMonitorSettings
            // uses.
            String value = savedSettings.GetState(MonitorValueFontSizeKey);

            if (!String.IsNullOrEmpty(value))
            {
                MonitorValueFontSize = (Double)Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                MonitorValueFontSize = 14.0;
            }

            // A missing key becomes "False", so only an exact "True" turns Fahrenheit on.
            // Otherwise MonitorAsFahrenheit keeps its default of false.
            String useFahrenheit = savedSettings.GetState(MonitorFahrenheitKey)??Boolean.FalseString;

            if (useFahrenheit == System.Boolean.TrueString)
            {
                MonitorAsFahrenheit = true;
            }

            // The model is told the units even when they are Celsius, so its state matches this
            // manager from the start.
            monitorModel.UpdateTemperatureUnits(MonitorAsFahrenheit);

            // Resolved before the colour lookups below, and before any setter or
            // ResetMonitorSettings can use it.
            colorManager = IoC.Resolve<IColorManager>();

            MonitorColor = GetMonitorColor(MonitorColorKey, colorManager.GetDefaultColor(DefaultColorKey.Monitors));

            MonitorDangerColor = GetMonitorColor(MonitorDangerColorKey, colorManager.GetDefaultColor(DefaultColorKey.MonitorDanger));

            MonitorWarningColor = GetMonitorColor(MonitorWarningColorKey, colorManager.GetDefaultColor(DefaultColorKey.MonitorWarning));

            // The model is started here, before the connection-lost and state-change handlers are
            // attached.
            Start();

            monitorModel.OnLostConnection += OnLostConnection;
            monitorModel.OnMonitorStateChanged += InformMonitorStateChange;
        }

        private void OnLostConnection()
        {
            AppManager.LostConnection();
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Bad SCA match")]
        private void InformMonitorStateChange(bool status)
        {
            // Re-enables the popup on every state change, whatever the status value.
            MonitorMessageDisplay = true;
            if (OnMonitorStateChange != null)
            {
                OnMonitorStateChange();
            }
        }

        private Color GetMonitorColor(String key, Color defaultColor)
        {
            String color = savedSettings.GetState(key);

            // An empty or missing saved value gives the default. Otherwise the "#AARRGGBB" text
            // written by the setters is parsed back into a Color.
            return !String.IsNullOrEmpty(color) ? (Color)ColorConverter.ConvertFromString(color) : defaultColor;
        }

        #endregion
    }
}
