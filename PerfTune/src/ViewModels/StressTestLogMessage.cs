namespace PerfTune.ViewModels
{
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Data structure responsible for stre the summary entries of throttle events
    /// </summary>
    public class StressTestLogMessage
    {
        public StressTestStatus Status { get; set; }

        public bool Throttled { get; set; }

        public string ElapsedTime { get; set; }

        public bool Passed { get; set; }

        public string TestName { get; set; }

        public string Cause { get; set; }

        /// <summary>
        /// Held as display text, already prefixed "from " or "to ".
        /// </summary>
        public string StartTime { get; set; }

        public string EndTime { get; set; }
    }
}
