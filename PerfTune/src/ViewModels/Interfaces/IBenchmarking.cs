/*
 * The benchmark contract: MultipleRun runs a BenchmarkMode, with source defaulting to
 * AdvancedView. There are also methods to stop, restore, fetch data and compare online, and
 * uploads report through ProfileUploadStatus.
 */
using System;
using Intel.Benchmark.SDK.Profile;

namespace PerfTune.ViewModels
{
    public interface IBenchmarking
    {
        void CompareOnline();
        XtuBenchmarkData GetBenchData(out bool pwrSource, out bool pwrPlan);
        void MultipleRun(BenchmarkMode mode, string source = "AdvancedView");
        void RestoreBenchData();
        void StopBench();
        event Action<HwbotProfileUploadStatus, BenchmarkMode> ProfileUploadStatus;
    }
}
