/*
 * Xunit tests that drive one complete benchmark run and one stopped run, then check the events
 * raised, the result's status and score, and the monitor peaks it recorded. Both tests begin with
 * the same setup: it builds the client, waits for monitoring, and initializes the benchmark
 * singleton.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using BravaRex.Core.Client;
using Intel.Benchmark.SDK.Profile;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// BenchmarkLibrary as PerfTune uses it, beside a ClientLibrary in direct mode: runs launch the
    /// benchmark stand-in beside BravaRexCoreClient.dll through the registered process launcher,
    /// and the monitors read are the in-process server's over the stand-in platform.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ClientBenchmarkTests
    {
        private static IBenchmarkLibrary Benchmarks()
        {
            // Registered first, because benchmark runs launch their process through this
            // registration.
            IoC.RegisterInstance<IProcessLaunchLibrary>(new ProcessLaunchLibrary());
            ClientLibrary client = new ClientLibrary();
            IoC.RegisterInstance<IClientLibrary>(client);
            client.Initialize(true, string.Empty);
            // Polls monitor 1010 up to 40 times, 50 ms apart, so setup waits about two seconds at
            // most and goes on even if the monitor never becomes ready.
            for (int i = 0; i < 40 && !client.Monitoring.MonitorIsReady(1010); i++)
            {
                Thread.Sleep(50);
            }

            BenchmarkLibrary.Instance.Initialize(false);
            return BenchmarkLibrary.Instance;
        }

        [Fact]
        public void ARunReportsItsProgressAndCompletesWithAScoreAndTheMonitorsHighestValues()
        {
            IBenchmarkLibrary benchmarks = Benchmarks();
            BenchmarkType offered = benchmarks.AvailableBenchmarks.Single();
            Assert.Equal(BenchmarkId.Novice, offered.Id);
            List<double> progress = new List<double>();
            XtuBenchmarkData completed = null;
            BenchmarkId? started = null;
            benchmarks.BenchmarkRunStarted += id => started = id;
            benchmarks.BenchMarkPercentDone += progress.Add;
            benchmarks.BenchmarkfullRunCompleted += d => completed = d;

            // Called on the test thread, so the asserts that follow rely on every event having
            // fired before it returns.
            benchmarks.StartBenchmarkRun(offered.Id);

            Assert.Equal(BenchmarkId.Novice, started);
            Assert.NotEmpty(progress);
            Assert.Equal(100, progress.Last());
            // The completion event hands over the same object that GetBenchMarkRunData returns.
            Assert.Same(benchmarks.GetBenchMarkRunData(), completed);
            Assert.Equal(BenchMarkStatus.Success, completed.Status);
            Assert.True(completed.BenchmarkScore > 0);
            // The stand-in platform: P-core turbo 55 (other tests raise it to 57), E-cores 46,
            // the hottest core 49 °C.
            Assert.InRange(completed.MaxPcoreFrequency, 5.5m, 5.7m);
            Assert.Equal(4.6m, completed.MaxEcoreFrequency);
            Assert.Equal(49m, completed.HighestCpuTemperature);
            Assert.False(benchmarks.IsBenchmarkRunning());
        }

        [Fact]
        public void AStoppedRunEndsAsAbortAndHasNoResultToCompareOnline()
        {
            IBenchmarkLibrary benchmarks = Benchmarks();
            XtuBenchmarkData completed = null;
            benchmarks.BenchmarkfullRunCompleted += d => completed = d;
            // Runs on its own thread because StartBenchmarkRun does not return until the run ends;
            // the loop below waits up to 100 × 20 ms for the run to start.
            Thread run = new Thread(() => benchmarks.StartBenchmarkRun(BenchmarkId.Novice));
            run.Start();
            for (int i = 0; i < 100 && !benchmarks.IsBenchmarkRunning(); i++)
            {
                Thread.Sleep(20);
            }

            benchmarks.StopBenchmarkRun(false);
            // Checked before Join: stopping already ends the running state before the run thread
            // returns.
            Assert.False(benchmarks.IsBenchmarkRunning());
            run.Join();

            Assert.Equal(BenchMarkStatus.Abort, completed.Status);
            Assert.Equal(0, completed.BenchmarkScore);
            // An aborted result is refused for online comparison, here with an empty argument.
            Assert.Equal(HwbotProfileUploadStatus.ErrorInvalidResultEntry, benchmarks.CompareOnline(string.Empty));
        }
    }
}
