/*
 * The stress test view contract: Initialize, set the Dispatcher, cancel a test, and learn of
 * completion through OnStressTestComplete.
 */
using System;
using System.Windows.Threading;

namespace PerfTune.ViewModels
{
    public interface IStressTest
    {
        void CancelTest();
        void Initialize();
        bool IsTestRunning { get; }
        event EventHandler OnStressTestComplete;
        void SetDispatcher(Dispatcher dispatcher);
    }
}
