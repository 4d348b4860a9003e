/*
 * Builds the manual-tuning navigation list and keeps the shown categories in step with the manual
 * view controller. Each TuningView wraps one keyed CategorySet and takes the name of its only
 * category when the set holds exactly one. Initialize runs only in interactive mode. It resolves
 * the controller, tuning manager and state manager, adds one TuningView per tuning set and
 * subscribes to the controller's set-changed event. OnTuningSetChanged then picks the visible
 * page, swaps the current set's categories into Categories under a write lock, and raises
 * OnCategoryChanged. After initialization, choosing a page saves its id to state and repeats that
 * refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    public class TuningView
    {
        public string Id { get; set; }
        public string AutomationId { get; set; }
        public string Name { get; set; }
        public CategorySet Data { get; set; }
        public TuningView(System.Collections.Generic.KeyValuePair<string, CategorySet> item)
        {
            Id = item.Key;
            // For example, the key "Core" gives the automation id "Navigation:ManualTuning:Core",
            // whatever display name is chosen below.
            AutomationId = "Navigation:ManualTuning:" + item.Key;
            Name = item.Key;
            // Name stays the raw key unless the set has exactly one category; with two or more
            // categories the key is shown.
            if (item.Value.Categories.Count == 1)
            {
                Name = item.Value.Categories[0].DisplayName;
            }
            Data = item.Value;
        }
    }   

    public class ManualTuningControlsPanelViewModel : ViewModelBase<ManualTuningControlsPanelViewModel>
    {
        private IManualTuningManager tuningManager;
        private IManualViewController manualViewController;
        private Managers.IStateManager stateManager;

        /// <summary>
        /// Holds the controller's TuningSets dictionary once Initialize has run; it is null before
        /// that or when not in interactive mode.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, CategorySet> CategorySets;
        /// <summary>
        /// Only OnTuningSetChanged takes this lock, as a write lock around the replacement of
        /// Categories.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim categoriesLock = new System.Threading.ReaderWriterLockSlim();
        public event Action OnCategoryChanged;

        public ObservableCollection<ManualCategoryViewModel> Categories { get; set; }
        public ObservableCollection<TuningView> TuningViews { get; set; }

        private TuningView _activeTuningView { get; set; }
        public TuningView ActiveTuningView
        {
            get
            {
                return _activeTuningView;
            }
            set
            {
                // A null or an identical value is ignored. This also ends the refresh when
                // OnTuningSetChanged assigns the view that is already active.
                if (null != value && _activeTuningView != value)
                {
                    _activeTuningView = value;
                    NotifyPropertyChanged("ActiveTuningView");
                    
                    // The first refresh runs inside Initialize before isInitialized is set, so
                    // that startup selection is neither saved to state nor refreshed a second
                    // time.
                    if (isInitialized)
                    {
                        stateManager.UpdateState("ManualViewState", value.Id);
                        // The controller's current set follows the saved page, so the chosen page is shown.
                        OnTuningSetChanged();
                    }
                }
            }
        }

        private bool isInitialized = false;

        public ManualTuningControlsPanelViewModel()
        {
            Categories = new ObservableCollection<ManualCategoryViewModel>();
        }
        public void Initialize()
        {
            // In non-interactive (designer) mode nothing is resolved, and TuningViews and
            // CategorySets stay null.
            if (!Managers.DesignerManager.InteractiveMode) return;

            this.manualViewController = IoC.Resolve<IManualViewController>();
            this.manualViewController.OnTuningSetChanged += new CurrentTuningSetChangedHandler(OnTuningSetChanged);

            tuningManager = IoC.Resolve<IManualTuningManager>();
            stateManager = IoC.Resolve<Managers.IStateManager>();
            TuningViews = new ObservableCollection<TuningView>();
           CategorySets = manualViewController.TuningSets;
            foreach (var item in CategorySets)
            {
                TuningViews.Add(new TuningView(item));
            }

            Contract.Assert(tuningManager != null, "tuningManager must not be null");
            // This must run after TuningViews is filled, because the page lookup in
            // OnTuningSetChanged reads TuningViews.
            OnTuningSetChanged();
            isInitialized = true;
        }

        private void OnTuningSetChanged()
        {
            CategorySet currentSet = this.manualViewController.CurrentTuningSet;
            // With no active view, the first TuningView is used. An empty TuningViews throws here,
            // and First throws when no view has the chosen id.
            var visiblePage = this.manualViewController.ActiveView ?? this.TuningViews[0].Id;
            this.ActiveTuningView = TuningViews.First(tv => tv.Id == visiblePage);



            categoriesLock.EnterWriteLock();
            try
            {
                // The outgoing category view models are frozen before they are removed, and each
                // incoming one is unfrozen before it is added.
                foreach (var temp in Categories)
                {
                    temp.Freeze();
                }
                Categories.Clear();
                foreach (var category in currentSet.Categories)
                {
                    category.UnFreeze();
                    Categories.Add(category);
                }
            }
            finally
            {
                categoriesLock.ExitWriteLock();
            }

            // The event is raised after the lock is released, so handlers see the finished
            // Categories list.
            if (OnCategoryChanged != null)
            {
                OnCategoryChanged();
            }
        }
    }
}
