using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using PerfTune.Managers;

namespace PerfTune.ViewModels.SystemInfo
{
    /// <summary>
    /// The system information page: the system's components grouped by their category, in the
    /// order the categories first come in. A category's Tune link is its name, so it shows where
    /// the navigation has a page of that name.
    /// </summary>
    public class SystemInfoViewModel : ViewModelBase<SystemInfoViewModel>
    {
        public List<SystemInfoCategory> Categories { get; private set; } = new List<SystemInfoCategory>();

        public void Initialize()
        {
            INavigationViewModel navigationViewModel = IoC.Resolve<INavigationViewModel>();
            Categories = IoC.Resolve<ISystemInfoManager>().GetComponents()
                .GroupBy(c => c.Category)
                .Select((group, index) => new SystemInfoCategory(navigationViewModel)
                {
                    Id = group.Key,
                    Label = group.Key,
                    AutomationId = "SystemInfo:" + group.Key,
                    Order = index,
                    Settings = group.ToList(),
                    TuningLink = group.Key
                })
                .ToList();
            NotifyPropertyChanged(nameof(Categories));
        }
    }
}
