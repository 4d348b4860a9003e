/*
 * StartOperation and FinishOperation bracket one TuningOperation. The events carry the operation
 * and a string, plus a bool on finish. success defaults to true and tag defaults to an empty
 * string.
 */
using System;
using BravaRex.Common;

namespace PerfTune.Interfaces
{
    public interface IOperationNotifier
    {
        TuningOperation ActiveOperation { get; }
        void FinishOperation(bool success = true);
        bool IsOperating { get; }
        event Action<TuningOperation, string, bool> OperationFinished;
        event Action<TuningOperation, string> OperationStarted;
        void StartOperation(TuningOperation operation, string tag = "");
    }
}
