using System;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The disposal rules are suppressed because this class owns nothing to release, so it needs no
    /// finalizer or Dispose(bool) pattern.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Null implementation")]
    public class NullWatchdogService : IWatchdogService
    {
        public bool IsEnabled { get { return false; } }
        public bool IsRunning { get { return false; } }
        public bool IsPostSupportEnabled { get { return false; } }
        public bool Failed { get { return false; } }
        public TimeSpan CurrentCountdownTime { get { return TimeSpan.Zero; } }
        public TimeSpan MaximumTimeoutPeriod { get { return TimeSpan.Zero; } }
        public TimeSpan MinimumTimeoutPeriod { get { return TimeSpan.Zero; } }
        public TimeSpan TimeoutResolution { get { return TimeSpan.Zero; } }

        public void Clear() { }

        public void Lock() { }

        public void Ping() { }

        public void Start(TimeSpan timeout) { }

        public void StartAtBoot(TimeSpan timeout) { }

        public void Stop() { }

        public void Unlock() { }

        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly", Justification = "Empty implementation")]
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Empty implementation")]
        public void Dispose()
        {
        }
    }
}
