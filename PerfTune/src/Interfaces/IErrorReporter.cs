/*
 * A single sink for TuningError values; callers hand each error over here.
 */
using BravaRex.Common;

namespace PerfTune
{
    public interface IErrorReporter
    {
        void ReportError(TuningError error);
    }
}
