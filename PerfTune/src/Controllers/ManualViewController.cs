using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModelHelpers;
using PerfTune.ViewModels;

namespace PerfTune.Controllers
{
    /// <summary>
    /// Builds the pages of the manual tuning view: one set per tuning category, holding the view
    /// models ControlViewModelFactory makes for the category's controls. A change of step size
    /// makes the factory drop its view models, so the sets are then built anew.
    /// </summary>
    public class ManualViewController : IManualViewController
    {
        /// <summary>
        /// The page last shown; ManualTuningControlsPanelViewModel saves it under this key.
        /// </summary>
        private const string ManualViewStateKey = "ManualViewState";

        private readonly ControlViewModelFactory controlViewModelFactory;

        public event CurrentTuningSetChangedHandler OnTuningSetChanged;

        public ManualViewController(IInputManager inputManager, IManualTuningManager manualTuningManager, ProcessorFamily hostProcessorType)
        {
            controlViewModelFactory = new ControlViewModelFactory(inputManager, manualTuningManager, hostProcessorType);

            // Subscribed after the factory, so its view models are dropped before the sets are rebuilt.
            manualTuningManager.OnStepValueChanged += ManualTuningManager_OnStepValueChanged;
            TuningSets = BuildTuningSets();
        }

        public Dictionary<string, CategorySet> TuningSets { get; private set; }

        public CategorySet CurrentTuningSet
        {
            get { return TuningSets[ActiveView ?? TuningSets.Keys.First()]; }
        }

        /// <summary>
        /// The saved page, or null when none was saved or it no longer exists.
        /// </summary>
        public string ActiveView
        {
            get
            {
                string saved = IoC.Resolve<IStateManager>().GetState(ManualViewStateKey);
                return saved != null && TuningSets.ContainsKey(saved) ? saved : null;
            }
        }

        private Dictionary<string, CategorySet> BuildTuningSets()
        {
            var sets = new Dictionary<string, CategorySet>();
            foreach (var category in IoC.Resolve<ICategoryModel>().GetFilteredCategories(true))
            {
                // The factory gives null for a control type it has no view model for.
                var controls = category.Controls.Select(controlViewModelFactory.GetControlViewModel).Where(vm => vm != null);
                var set = new CategorySet();
                set.Categories.Add(new ManualCategoryViewModel(category.DisplayName, controls));
                sets[category.Id] = set;
            }

            return sets;
        }

        private void ManualTuningManager_OnStepValueChanged(object sender, EventArgs e)
        {
            TuningSets = BuildTuningSets();
            OnTuningSetChanged?.Invoke();
        }
    }
}
