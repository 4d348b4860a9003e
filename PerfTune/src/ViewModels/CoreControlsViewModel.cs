/*
 * Counts the processor cores reported as E-core architecture once, at construction, and sets
 * ShowECores to Visible only when at least one exists, otherwise Collapsed.
 */
using Intel.Overclocking.SDK.ServiceInfo;
using BravaRex.Common;
using System.Linq;
using System.Windows;

namespace PerfTune.ViewModels
{
    public class CoreControlsViewModel : ViewModelBase<CoreControlsViewModel>
    {
        public CoreControlsViewModel()
        {
            var cores = ServiceInfoLibrary.Instance.Processor.Cores;

            // Get all E-Cores
            int numECores = cores.Where(x => x.Arch == CoreArchitecture.ECore).Count();

            ShowECores = numECores > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public Visibility ShowECores { get; set; }
    }
}
