namespace PerfTune.Managers
{
    /// <summary>
    /// Registered by AppManager as IImportResolutionManager; nothing calls it.
    /// </summary>
    public class ImportResolutionManager : IImportResolutionManager
    {
    }
}
