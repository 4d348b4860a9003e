using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// The categories one page of the manual tuning view shows.
    /// </summary>
    public class CategorySet
    {
        public List<ManualCategoryViewModel> Categories { get; } = new List<ManualCategoryViewModel>();
    }

    /// <summary>
    /// One category of the manual tuning view with its controls' view models. While frozen, that
    /// is while its page is not shown, it holds no controls, so nothing on screen binds to them.
    /// </summary>
    public class ManualCategoryViewModel
    {
        private readonly List<ManualControlViewModelBase> controls;

        public ManualCategoryViewModel(string displayName, IEnumerable<ManualControlViewModelBase> controls)
        {
            DisplayName = displayName;
            this.controls = new List<ManualControlViewModelBase>(controls);
            Controls = new ObservableCollection<ManualControlViewModelBase>();
        }

        public string DisplayName { get; private set; }

        public ObservableCollection<ManualControlViewModelBase> Controls { get; private set; }

        public void Freeze()
        {
            Controls.Clear();
        }

        public void UnFreeze()
        {
            if (Controls.Count == 0)
            {
                controls.ForEach(Controls.Add);
            }
        }
    }
}
