/*
 * Tracks which stress test is selected and passes start, stop, status and test-list calls on to an
 * IStressTestModel from the IoC container, raising events for selection changes, starts, stops,
 * progress and completion. Initialize must run before any call that uses the model, because the
 * model field stays null until then.
 */
using BravaRex.Common;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using System.Collections.Generic;

namespace PerfTune.Managers
{
    public class StressTestManager : IStressTestManager
    {
        public HashSet<string> SelectedTestIds { get; private set; }

        public StressTestManager()
        {
            SelectedTestIds = new HashSet<string>();
        }

        public event SelectedTestChangedHandler OnSelectedTestChanged;
        public event System.EventHandler OnTestStarted;
        public event System.EventHandler OnTestStopped;
        public event TestEventHandler OnTestCompleted;
        public event TestEventHandler OnTestProgress;

        private bool initialized = false;

        private IStressTestModel stressTestModel;

        private List<StressTest> availableTests;
        public void Initialize()
        {
            // Locking this makes concurrent Initialize calls resolve and initialize the model
            // once; later calls do nothing.
            lock (this)
            {
                if (!initialized)
                {
                    initialized = true;

                    stressTestModel = IoC.Resolve<IStressTestModel>();
                    stressTestModel.Initialize();
                }
            }
        }

        public void SelectTest(string testId, bool isSelected)
        {
            // Selecting a test clears the set first, so it holds at most one id; deselecting
            // removes just that id.
            if (isSelected)
            {
                this.SelectedTestIds.Clear();
                this.SelectedTestIds.Add(testId);
            }
            else
            {
                this.SelectedTestIds.Remove(testId);
            }

            // The event fires on every call, even when the set did not change, such as deselecting
            // an id that was never selected.
            if (this.OnSelectedTestChanged != null)
            {
                OnSelectedTestChanged(this, testId);
            }

        }

        public List<StressTest> GetAvailableTests()
        {
            lock (this)
            {
                // The first result is cached and that same list is returned afterwards, so later
                // changes in the model are not picked up.
                if (availableTests == null)
                {
                    availableTests = this.stressTestModel.GetAvailableTests();
                }

                return availableTests;
            }
        }

        public bool StartTest(string testId, System.TimeSpan duration)
        {
            // OnTestStarted is raised before the model is asked to start, so listeners hear of it
            // even when StartTest returns false.
            if(this.OnTestStarted != null)
            {
                this.OnTestStarted(this, new System.EventArgs());
            }   
            return this.stressTestModel.StartTest(testId, duration);
        }

        public bool StopTest()
        {
            if (this.OnTestStopped != null)
            {
                this.OnTestStopped(this, new System.EventArgs());
            }
            return this.stressTestModel.StopTest();
        }

        public StressTestProgress GetStatus()
        {
            return this.stressTestModel.GetStatus();
        }

        private void OnTestProgressChanged(object sender, StressTestProgress status)
        {
            if(this.OnTestProgress != null)
            {
                this.OnTestProgress(this, status);
            }
        }

        private void OnTestCompletedEvent(object sender, StressTestProgress status)
        {
            // A completion raises OnTestCompleted and then OnTestStopped, so stop listeners see
            // both manual stops and finished runs.
            if(this.OnTestCompleted != null)
            {
                this.OnTestCompleted(this, status);
            }
            if (this.OnTestStopped != null)
            {
                this.OnTestStopped(this, new System.EventArgs());
            }
        }
    }
}
