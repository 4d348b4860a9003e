using System;
using System.Windows;
using PerfTune.Managers;
using PerfTune.Models.SoftwareUpdate;
using PerfTune.ViewModels;
using PerfTuneCommon.DataClasses;

namespace PerfTune
{
    // Trends (TrendManager)
    public delegate void ActiveTrendChangedHandler(object sender, TrendChangedEventArgs trendArgs);

    public delegate void TrendColorChangedHandler(object sender, TrendChangedEventArgs trendArgs);

    public delegate void TrendEnabledChangedHandler(object sender, TrendChangedEventArgs trendArgs);

    // Monitor and trend order, and the monitor picked in the configuration list
    public delegate void NotifyOrderChanged(object sender, EventArgs e);

    public delegate void NotifySelectedConfigurationItemChanged(object sender, string monitorId);

    // DAP categories (DapConfigurationManager)
    public delegate void CategoryOrderChangedHandler(object sender, string categoryId);

    // The manual view's set of categories (ManualViewController)
    public delegate void CurrentTuningSetChangedHandler();

    // Profiles: the profile selected in the list, and the entry clicked in the save dialog,
    // whose handler gives back the name to show
    public delegate void SelectedIndexChangedHandler(string id);

    public delegate string SelectedHandler(object sender, string profileId);

    // Stress tests (StressTestManager)
    public delegate void SelectedTestChangedHandler(object sender, string testId);

    public delegate void TestEventHandler(object sender, StressTestProgress status);

    // The main display (PrimaryDisplayViewModel)
    public delegate void DisplayDimensionsChanged(GridLength gutterHeight, GridLength displayHeight, bool displaySplitter);

    public delegate void DisplayModeChangedHandler(DisplayMode mode);

    public delegate void ViewChangedHandler(CurrentView view);

    // Software update (UpdateModel)
    public delegate void UpdateStatusHandler(UpdateStatus status);

    public delegate void DisableHandler(bool disabled);

    // Application and process profile pairing
    public delegate void UpdateActiveProcess(string processName);

    public delegate void RemoveProcessProfileHandler(string processName);

    public delegate void UpdateProcessProfileHandler(string processName, string acProfileName, string batteryProfileName);

    public delegate void EnableProcessProfileHandler(string processName, bool enable);
}
