namespace PerfTune.Views
{
    /// <summary>
    /// The key under which AppManager registers VFCurveView.
    /// </summary>
    public interface IVFCurve
    {
    }
}
