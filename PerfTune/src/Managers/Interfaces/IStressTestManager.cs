/*
 * Stress test control: list the tests and select several by id into SelectedTestIds. Start one for
 * a TimeSpan, stop it, and poll its progress, with events for selection, start and stop.
 */
using System.Collections.Generic;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Managers
{
    public interface IStressTestManager
    {
        List<StressTest> GetAvailableTests();
        StressTestProgress GetStatus();
        void Initialize();
        event SelectedTestChangedHandler OnSelectedTestChanged;
        event System.EventHandler OnTestStarted;
        event System.EventHandler OnTestStopped;
        void SelectTest(string testId, bool isSelected);
        HashSet<string> SelectedTestIds { get; }
        bool StartTest(string testId, System.TimeSpan duration);
        bool StopTest();
    }
}
