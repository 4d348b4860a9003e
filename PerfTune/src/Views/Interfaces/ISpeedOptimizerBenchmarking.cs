namespace PerfTune.Views
{
    /// <summary>
    /// The key under which AppManager registers SpeedOptimizerView.
    /// </summary>
    public interface ISpeedOptimizerBenchmarking
    {
    }
}
