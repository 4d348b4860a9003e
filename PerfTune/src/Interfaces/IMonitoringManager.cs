/*
 * The contract for live monitors: callers list or look up BasicMonitor entries and start or stop
 * polling. They also adjust display settings such as colours, font size, temperature units, order,
 * visibility, logging and the polling period. Settings such as colour, font size, temperature
 * units and visibility have matching events so subscribers can refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Interfaces
{
    public interface IMonitoringManager
    {
        List<BasicMonitor> GetAvailableMonitors();
        BasicMonitor GetMonitorById(String id);
        Boolean IsRunning();
        bool MonitorAsFahrenheit { get; }
        Color MonitorColor { get; }
        Color MonitorDangerColor { get; }
        double MonitorValueFontSize { get; }
        Color MonitorWarningColor { get; }
        Boolean MonitorsReady();
        /// <summary>
        /// direction is an integer step; OnNotifyOrderChanged is the event tied to monitor
        /// ordering.
        /// </summary>
        void MoveMonitor(String monitorId, int direction);
        event Action OnFontSizeChanged;
        event Action OnMonitorColorChanged;
        event Action OnMonitorStart;
        event Action OnMonitorStop;
        event Action OnMonitorVisibleChanged;
        event NotifyOrderChanged OnNotifyOrderChanged;
        event NotifySelectedConfigurationItemChanged OnNotifySelectedConfigurationItemChanged;
        event Action OnTemperatureUnitsChanged;
        void ResetMonitorSettings();
        void SelectConfigurationItem(String monitorId);
        void SetActiveMonitorControlIds(List<String> controlIds);
        void StartMonitorPolling();
        void StopMonitorPolling();
        void UpdateDangerColor(Color color);
        void UpdateFontSize(double fontSize);
        /// <summary>
        /// There are two logging setters whose flag names read opposite ways: isDisable here and
        /// ifEnable below.
        /// </summary>
        void UpdateLoggingStatus(bool isDisable);
        void UpdateMonitorColors(Color color);
        void UpdateMonitorLoggingStatus(Boolean ifEnable);
        void UpdateMonitorPeriod(int period);
        void UpdateMonitorVisibility(object sender, String monitorId);
        void UpdateTemperatureUnits(Boolean useFahrenheit);
        void UpdateWarningColor(Color color);
    }
}
