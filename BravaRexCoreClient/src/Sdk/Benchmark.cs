namespace Intel.Benchmark.SDK.Profile
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using BravaRex.Common;
    using BravaRex.Common.Interfaces;
    using Intel.Overclocking.SDK.Monitoring;
    using Intel.Overclocking.SDK.Profile;

    public enum BenchmarkId
    {
        Novice
    }

    /// <summary>
    /// How a run ended; Unknown until one has.
    /// </summary>
    public enum BenchMarkStatus
    {
        Unknown,
        Success,
        Abort,
        RunInProgress,
        RunError,
        Miscellaneous
    }

    public enum HwbotProfileUploadStatus
    {
        Success,
        ErrorInvalidResultEntry,
        ErrorNoConnection,
        ErrorInvalidResultURLProtocol,
        ErrorBrowserNotFound,
        ErrorExceptionOccurred,
        ErrorUnexpected
    }

    public static class BenchMarkStatusExtensions
    {
        public static bool IsSuccess(this BenchMarkStatus status)
        {
            return status == BenchMarkStatus.Success;
        }
    }

    /// <summary>
    /// A benchmark the library offers, by the name the benchmark list shows.
    /// </summary>
    public class BenchmarkType
    {
        public BenchmarkId Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// True when its results can be compared online.
        /// </summary>
        public bool HWBOTSupported { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A run's result: its score, and the highest P-core and E-core frequencies (GHz) and
    /// temperature (°C) the monitors read during it; decimal.MinValue where none was read.
    /// </summary>
    public class XtuBenchmarkData
    {
        public BenchmarkId BenchmarkId { get; set; }

        public decimal BenchmarkScore { get; set; }

        public decimal MaxPcoreFrequency { get; set; }

        public decimal MaxEcoreFrequency { get; set; }

        public decimal HighestCpuTemperature { get; set; }

        public BenchMarkStatus Status { get; set; }
    }

    public interface IBenchmarkLibrary
    {
        event Action<XtuBenchmarkData> BenchmarkfullRunCompleted;

        event Action<double> BenchMarkPercentDone;

        event Action<BenchmarkId> BenchmarkRunStarted;

        IEnumerable<BenchmarkType> AvailableBenchmarks { get; }

        void Initialize(bool reinitialize);

        void StartBenchmarkRun(BenchmarkId id);

        void StopBenchmarkRun(bool immediateCancel);

        bool IsBenchmarkRunning();

        XtuBenchmarkData GetBenchMarkRunData();

        HwbotProfileUploadStatus CompareOnline(string profileName);
    }

    /// <summary>
    /// The process's one benchmark library. A run starts the benchmark program (Benchmark.exe
    /// beside this library) through the registered IProcessLaunchLibrary as
    /// <c>"output file"</c>; the program writes the percent done after each pass and, at its end,
    /// <c>SCORE n</c>. While it runs the monitoring library is sampled for the highest frequencies
    /// and temperature. Results are compared online at the address in the service's registry key
    /// (IRegistryAbstraction.BenchmarkCompareAddress): the result is posted there, and the page
    /// address it answers with is opened in the browser.
    /// </summary>
    public class BenchmarkLibrary : IBenchmarkLibrary
    {
        public static BenchmarkId _defaultBenchmark = BenchmarkId.Novice;

        private const uint MaxPCoreFrequency = 1010;
        private const uint MaxECoreFrequency = 1011;
        private const uint PackageTemperature = 2701131777;
        private const int SamplePeriod = 250;

        private static readonly string OutputFile = Path.Combine(FileSystemCommon.XtuTempDirectory, "benchmark_output.txt");

        private static readonly BenchmarkType[] Benchmarks =
        {
            new BenchmarkType { Id = BenchmarkId.Novice, Name = "Processor Benchmark", HWBOTSupported = true }
        };

        private readonly object sync = new object();
        private readonly string programPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Benchmark.exe");
        private List<BenchmarkType> available;
        private XtuBenchmarkData data = new XtuBenchmarkData();
        private Process process;
        private volatile bool running;
        private bool stopped;

        public static BenchmarkLibrary Instance { get; } = new BenchmarkLibrary();

        public event Action<XtuBenchmarkData> BenchmarkfullRunCompleted = d => { };

        public event Action<double> BenchMarkPercentDone = p => { };

        public event Action<BenchmarkId> BenchmarkRunStarted = id => { };

        /// <summary>
        /// Empty until Initialize has found the benchmark program.
        /// </summary>
        public IEnumerable<BenchmarkType> AvailableBenchmarks => available ?? Enumerable.Empty<BenchmarkType>();

        /// <summary>
        /// The version a result is stored under in a profile; the profiles screen offers the online
        /// compare for version 2.0 alone.
        /// </summary>
        public static string getBenchmarkVersionString(BenchmarkId id)
        {
            return "2.0";
        }

        /// <summary>
        /// Looks for the benchmark program once, or again when asked to, and connects the
        /// monitoring library.
        /// </summary>
        public void Initialize(bool reinitialize)
        {
            lock (sync)
            {
                if (available == null || reinitialize)
                {
                    available = File.Exists(programPath) ? Benchmarks.ToList() : new List<BenchmarkType>();
                    MonitoringLibrary.Instance.Initialize();
                }
            }
        }

        /// <summary>
        /// Runs the benchmark and returns when it has ended; the end is raised as
        /// BenchmarkfullRunCompleted, with RunInProgress when a run was going already.
        /// </summary>
        public void StartBenchmarkRun(BenchmarkId id)
        {
            XtuBenchmarkData run = new XtuBenchmarkData { BenchmarkId = id, Status = BenchMarkStatus.RunInProgress, MaxPcoreFrequency = decimal.MinValue, MaxEcoreFrequency = decimal.MinValue, HighestCpuTemperature = decimal.MinValue };
            lock (sync)
            {
                if (running)
                {
                    BenchmarkfullRunCompleted(run);
                    return;
                }

                running = true;
                stopped = false;
                data = run;
            }

            try
            {
                File.Delete(OutputFile);
                Process launched = IoC.Resolve<IProcessLaunchLibrary>().LaunchProcess(programPath, "\"" + OutputFile + "\"", 1);
                lock (sync)
                {
                    process = launched;
                    if (stopped && launched != null && !launched.HasExited)
                    {
                        launched.Kill();
                    }
                }

                if (launched == null)
                {
                    run.Status = BenchMarkStatus.RunError;
                    return;
                }

                BenchmarkRunStarted(id);
                double done = 0;
                bool ended;
                string[] lines;
                do
                {
                    ended = launched.WaitForExit(SamplePeriod);
                    Sample(run);
                    lines = ReadOutput();
                    double percent = lines.Select(l => double.TryParse(l, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p : 0).DefaultIfEmpty(0).Max();
                    if (percent > done)
                    {
                        done = percent;
                        BenchMarkPercentDone(percent);
                    }
                }
                while (!ended);

                string score = lines.FirstOrDefault(l => l.StartsWith("SCORE ", StringComparison.Ordinal));
                if (stopped)
                {
                    run.Status = BenchMarkStatus.Abort;
                }
                else if (score != null)
                {
                    run.BenchmarkScore = decimal.Parse(score.Substring(6), CultureInfo.InvariantCulture);
                    run.Status = BenchMarkStatus.Success;
                }
                else
                {
                    run.Status = BenchMarkStatus.RunError;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "The benchmark run failed");
                run.Status = BenchMarkStatus.Miscellaneous;
            }
            finally
            {
                lock (sync)
                {
                    running = false;
                    process = null;
                }

                BenchmarkfullRunCompleted(run);
            }
        }

        /// <summary>
        /// Ends the benchmark program; the run ends as Abort. Unless immediateCancel, waits until
        /// the run has ended.
        /// </summary>
        public void StopBenchmarkRun(bool immediateCancel)
        {
            lock (sync)
            {
                if (!running)
                {
                    return;
                }

                stopped = true;
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }

            while (!immediateCancel && IsBenchmarkRunning())
            {
                System.Threading.Thread.Sleep(SamplePeriod);
            }
        }

        public bool IsBenchmarkRunning()
        {
            return running;
        }

        /// <summary>
        /// The running or last run's data.
        /// </summary>
        public XtuBenchmarkData GetBenchMarkRunData()
        {
            return data;
        }

        /// <summary>
        /// Posts a result to the compare address and opens the page it answers with: the last run's
        /// for an empty name, else the stored profile's. A result needs a score from a benchmark
        /// that can be compared online.
        /// </summary>
        public HwbotProfileUploadStatus CompareOnline(string profileName)
        {
            try
            {
                NameValueCollection result = string.IsNullOrEmpty(profileName) ? RunResult() : ProfileResult(profileName);
                if (result == null)
                {
                    return HwbotProfileUploadStatus.ErrorInvalidResultEntry;
                }

                string address = IoC.Resolve<IRegistryAbstraction>().BenchmarkCompareAddress;
                if (string.IsNullOrEmpty(address))
                {
                    Log.LogWarning("No address is set to compare benchmark results at");
                    return HwbotProfileUploadStatus.ErrorNoConnection;
                }

                string answer;
                using (WebClient client = new WebClient())
                {
                    answer = Encoding.UTF8.GetString(client.UploadValues(address, result)).Trim();
                }

                if (!Uri.TryCreate(answer, UriKind.Absolute, out Uri page) || (page.Scheme != Uri.UriSchemeHttp && page.Scheme != Uri.UriSchemeHttps))
                {
                    return HwbotProfileUploadStatus.ErrorInvalidResultURLProtocol;
                }

                IoC.Resolve<IProcessLaunchLibrary>().LaunchUriProcess(page);
                return HwbotProfileUploadStatus.Success;
            }
            catch (WebException ex)
            {
                Log.LogError(ex, "Comparing the benchmark result online failed");
                return ex.Response == null ? HwbotProfileUploadStatus.ErrorNoConnection : HwbotProfileUploadStatus.ErrorUnexpected;
            }
            catch (Win32Exception ex)
            {
                Log.LogError(ex, "No browser opened the compared result");
                return HwbotProfileUploadStatus.ErrorBrowserNotFound;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Comparing the benchmark result online failed");
                return HwbotProfileUploadStatus.ErrorExceptionOccurred;
            }
        }

        private static string[] ReadOutput()
        {
            if (!File.Exists(OutputFile))
            {
                return new string[0];
            }

            using (StreamReader reader = new StreamReader(new FileStream(OutputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private static void Sample(XtuBenchmarkData run)
        {
            IDictionary<uint, decimal> values = MonitoringLibrary.Instance.GetValues();
            run.MaxPcoreFrequency = Math.Max(run.MaxPcoreFrequency, values.TryGetValue(MaxPCoreFrequency, out decimal p) ? p : decimal.MinValue);
            run.MaxEcoreFrequency = Math.Max(run.MaxEcoreFrequency, values.TryGetValue(MaxECoreFrequency, out decimal e) ? e : decimal.MinValue);
            run.HighestCpuTemperature = Math.Max(run.HighestCpuTemperature, values.TryGetValue(PackageTemperature, out decimal t) ? t : decimal.MinValue);
        }

        private static NameValueCollection Result(string version, string score, string pCore, string eCore, string temperature)
        {
            return new NameValueCollection { { "version", version }, { "score", score }, { "maxPcoreFrequency", pCore }, { "maxEcoreFrequency", eCore }, { "highestCpuTemperature", temperature } };
        }

        private NameValueCollection RunResult()
        {
            XtuBenchmarkData run = data;
            if (!run.Status.IsSuccess() || !Benchmarks.Any(b => b.Id == run.BenchmarkId && b.HWBOTSupported))
            {
                return null;
            }

            Func<decimal, string> text = v => v.ToString(CultureInfo.InvariantCulture);
            return Result(getBenchmarkVersionString(run.BenchmarkId), text(run.BenchmarkScore), text(run.MaxPcoreFrequency), text(run.MaxEcoreFrequency), text(run.HighestCpuTemperature));
        }

        /// <summary>
        /// A profile keeps its score in the current culture's form, "- -" or "N/A" when it has none.
        /// </summary>
        private static NameValueCollection ProfileResult(string profileName)
        {
            ProfileLibrary.Instance.Initialize();
            XtuTuningProfile profile = ProfileLibrary.Instance.GetProfile(profileName);
            if (profile == null || !decimal.TryParse(profile.BenchmarkScore, out decimal score) || score <= 0
                || !Benchmarks.Any(b => b.HWBOTSupported && getBenchmarkVersionString(b.Id) == profile.BenchmarkVersion))
            {
                return null;
            }

            return Result(profile.BenchmarkVersion, score.ToString(CultureInfo.InvariantCulture), profile.MaxPcoreFrequency, profile.MaxEcoreFrequency, profile.HighestCPUTemperature);
        }
    }
}
