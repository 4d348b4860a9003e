namespace BravaRex.Core.Client.AutoTuning
{
    using System;
    using System.Collections.Generic;
    using BravaRex.Core.Client.StressTesting;

    public delegate void AutoTuneProgressHandler(AutoTuneProgress progress);

    public delegate void StressProgressHandler(string sessionId, int step, int iteration, int totalIterations);

    public delegate void AutoTuneStateHandler(AutoTuneState state, StressTestState stressState);

    public enum AutoTuneState
    {
        Setup,
        Running,
        Complete,
        Canceled,
        Error,
        StartPending
    }

    public enum AutoTuneTarget
    {
        None,
        Turbo,
        ReferenceClock
    }

    public enum AutoTuneStep
    {
        Starting,
        Stressing,
        Complete,
        Applying,
        Done
    }

    /// <summary>
    /// One auto-tuning session: when it started, what it tunes (an AutoTuneTarget name) and how
    /// many seconds each stress step runs.
    /// </summary>
    public class AutoTuneSession
    {
        public string SessionId { get; set; }

        public DateTime StartTime { get; set; }

        public string Target { get; set; }

        public int StressDuration { get; set; }
    }

    /// <summary>
    /// One event of a session: the step it belongs to, the value tried, and how its stress run
    /// ended.
    /// </summary>
    public class AutoTuneProgress
    {
        public string SessionId { get; set; }

        public DateTime EventTime { get; set; }

        public AutoTuneState State { get; set; }

        public AutoTuneStep Step { get; set; }

        public int StepNumber { get; set; }

        public uint ControlId { get; set; }

        public decimal TuningValue { get; set; }

        public decimal Multiplier { get; set; }

        public StressTestState StressState { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// Raises a turbo ratio (or the reference clock) step by step, stressing the system after each
    /// step, until a stress run fails; it survives a restart through its database.
    /// </summary>
    public interface IAutoTuning
    {
        event AutoTuneProgressHandler OnProgress;

        event StressProgressHandler OnStressProgress;

        event AutoTuneStateHandler OnStateChanged;

        event Action OnRestart;

        event Action OnAutoTuneFailed;

        List<AutoTuneTarget> SupportedTargets { get; }

        List<AutoTuneProgress> CurrentProgressList { get; }

        AutoTuneSession CurrentSession { get; }

        AutoTuneState State { get; }

        string CurrentSessionId { get; }

        ClientTuningProfile GetAutoTuneProfile(string sessionId, decimal tuningValue);

        void Initialize();

        void Cancel();

        bool StartTuning(AutoTuneTarget target, TimeSpan stressTime, bool startAtDefault);

        void StopTuning();

        void ResetControls();
    }
}

namespace BravaRex.Core.Client.Tuning.Profiles
{
    using System.Collections.Generic;
    using BravaRex.Core.Client.AutoTuning;

    /// <summary>
    /// Where auto-tuning keeps its state, session id, sessions and progress across a restart.
    /// </summary>
    public interface IAutoTuneDb
    {
        AutoTuneState GetCurrentState();

        void UpdateState(AutoTuneState state);

        string GetCurrentSessionId();

        void UpdateSessionId(string sessionId);

        AutoTuneSession GetSession(string sessionId);

        void CreateSession(AutoTuneSession session);

        List<AutoTuneProgress> GetProgressBySessionId(string sessionId);

        void AddProgress(AutoTuneProgress progress);
    }
}

namespace BravaRex.Core.Client.Tuning.TuningApp
{
    /// <summary>
    /// The controls auto-tuning works on, by control id (XtuMetadata's KnobMetadata.xml).
    /// TurboRatio1 to TurboRatio1 + 3 are the 1- to 4-core turbo ratio limits and TurboRatio24 and
    /// TurboRatio25 the 5- and 6-core ones; TurboOverrideRatio is the runtime turbo override. The
    /// metadata has no bus ratio select control, so BusRationSelect names none.
    /// </summary>
    public enum TuningControls : uint
    {
        BclkFrequency = 1,
        TurboRatio1 = 29,
        TurboRatio24 = 42,
        TurboRatio25 = 43,
        TurboOverrideRatio = 63,
        BusRationSelect = uint.MaxValue
    }
}
