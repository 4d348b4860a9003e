/*
 * Software update check state: BeginPerformCheck starts a check, and UpdateStatus with
 * OnStatusChanged reports its progress. UpdateDisable and OnDisableChanged track disabling.
 */
using PerfTune.Models.SoftwareUpdate;

namespace PerfTune
{
    public interface IUpdateModel
    {
        string IgnoreVersion { get; }
        string LastUpToDate { get; }
        void LaunchDownloadCenter();
        void BeginPerformCheck();
        bool ManualCheck { get; }
        event DisableHandler OnDisableChanged;
        event UpdateStatusHandler OnStatusChanged;
        bool UpdateDisable { get; set; }
        UpdateStatus UpdateStatus { get; }
        string UpdateVersion { get; }
    }
}
