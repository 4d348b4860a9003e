namespace PerfTune.Interfaces
{
    public interface IAutoTuneManager
    {
    }
}
