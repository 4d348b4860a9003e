/*
 * The monitor panel contract: Initialize, SetDispatcher, collapse state reported through
 * OnViewCollapseState, and logging flags including promptDeleteLogOption.
 */
using System.Windows.Threading;

namespace PerfTune.ViewModels
{
    public interface IMonitorsViewModel
    {
        void Initialize();
        bool IsMonitorLoggingActive { get; set; }
        bool IsViewCollapsed { get; }
        bool IsViewLogEnabled { get; set; }
        void OnViewCollapseState(bool isCollapsed);
        void SetDispatcher(Dispatcher d);
        string StopLogging { get; }
        bool promptDeleteLogOption { get; set; }
    }
}
