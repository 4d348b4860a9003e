using System;
using System.Collections.Generic;
using BravaRex.Common;
using Intel.Overclocking.SDK.Profile;
using PerfTuneCommon.DataClasses;

namespace PerfTuneCommon.Interfaces
{
    public enum ServiceStatus
    {
        Unknown,
        Initializing,
        Ready,
        Running,
        Broken,
        ConflictingToolPresent
    }

    public delegate void MonitorStateChangeDelegate(bool status);

    public delegate void MonitorDataChangedHandler(object sender, MonitorDataEventArgs e);

    /// <summary>
    /// Raised with the values the service now proposes, in the GUI's units.
    /// </summary>
    public delegate void ProposeProfileDelegate(XtuTuningChangeList profile);

    /// <summary>
    /// A monitor's data asked for by id. The service layer does not serve these requests and
    /// hands out empty ones.
    /// </summary>
    public class MonitorData
    {
    }

    public class MonitorDataEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The connection to the tuning service.
    /// </summary>
    public interface IPerfTuneService
    {
        ServiceStatus Status { get; set; }

        bool IsWatchdogSupported { get; }

        bool WatchdogError { get; }

        bool ApplyErrorsExist();

        void Start();

        void Stop();
    }

    /// <summary>
    /// The service's tuning controls in the GUI's units, and changes proposed to them, then
    /// applied or discarded.
    /// </summary>
    public interface IPerfTuneModel
    {
        event Action OnStateChanged;

        event Action OnActiveStateChanged;

        event ProposeProfileDelegate OnProposeStateChange;

        /// <summary>
        /// The controls whose values, expected after the last restart, did not take effect.
        /// </summary>
        List<uint> InvalidApplyIds { get; }

        bool EnableBootPersistence { get; set; }

        List<TuningControl> GetAllControls();

        decimal GetCoreVoltageValue();

        TuningResult ProposeChange(TuningControl control, TuningValue newValue, out XtuTuningChangeList newProfile);

        TuningResult ProposeChange(XtuTuningChangeList profile, bool isProfile, out XtuTuningChangeList newProfile);

        TuningResult Apply(bool forceRestart);

        void DiscardChanges(out XtuTuningChangeList newProfile);

        void Reboot();

        XtuTuningChangeList GetProposedProfile();

        XtuTuningChangeList GetActiveProfile();

        TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio);

        TuningResult RestoreRatiosAfterCharacterization();

        void RefreshActiveValues();
    }

    /// <summary>
    /// The service's monitors, polled on a thread of the model's own, and their log file.
    /// </summary>
    public interface IMonitoringModel
    {
        event Action OnLostConnection;

        event MonitorStateChangeDelegate OnMonitorStateChanged;

        event MonitorDataChangedHandler OnMonitorDataChanged;

        List<BasicMonitor> GetAvailableMonitors();

        List<MonitorData> GetMonitorData(List<string> monitorIds);

        MonitorData GetMonitorData(string monitorId);

        void Start();

        void Stop();

        void StartMonitorPolling();

        void StopMonitorPolling();

        bool IsRunning();

        bool MonitorsReady();

        void SetActiveMonitorControlIds(List<string> controlIds);

        void SetMonitorLoggingStatus(bool ifEnable);

        void UpdateMonitorPollingPeriod(int newPeriod);

        void UpdateLoggingStatus(bool isDisable);

        void UpdateTemperatureUnits(bool isFahrenheit);
    }

    /// <summary>
    /// The stored tuning profiles and the default profile.
    /// </summary>
    public interface IProfilesModel
    {
        bool Initialize();

        XtuTuningProfile GetDefaultProfile();

        List<XtuTuningProfile> GetProfiles();

        bool CreateProfile(XtuTuningProfile profile, out string profileId);

        bool DeleteProfile(string profileId);

        void RenameProfile(string profileId, string newName);

        bool UpdateProfile(XtuTuningProfile profile);
    }

    /// <summary>
    /// The stress tests the system offers: one runs at a time.
    /// </summary>
    public interface IStressTestModel
    {
        bool Initialize();

        List<StressTest> GetAvailableTests();

        bool StartTest(string testId, TimeSpan duration);

        bool StopTest();

        StressTestProgress GetStatus();

        void Close();
    }

    public interface ISystemInfoModel
    {
        bool Initialize();

        List<ComponentInfo> GetSystemComponents();
    }
}
