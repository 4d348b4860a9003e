namespace PerfTune.ViewModels
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using BravaRex.Common;
    using PerfTune.Managers;
    using PerfTune.Utilities;
    using PerfTune.ViewModelHelpers;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;

    #endregion Using Directives

    /// <summary>
    /// View model that represents a DAP Category
    /// </summary>
    public class DapCategoryViewModel : ViewModelBase<DapCategoryViewModel>, IButtonViewModel
    {
        #region Static members

        /// <summary>
        /// Dependency property used as a handler for button state
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
            DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(DapCategoryViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// When this attached flag is set on an Expander, its Expanded and Collapsed events drive
        /// the category whose view model is in the Expander's Tag.
        /// </summary>
        public static readonly DependencyProperty HandleExpansionProperty = DependencyProperty.RegisterAttached(
            "HandleExpansion", typeof(bool), typeof(DapCategoryViewModel), new UIPropertyMetadata(false, ExpanderChanged));
        
        #endregion Static members

        #region Private members

        /// <summary>
        /// Underlying tuning category represented by this view model
        /// </summary>
        private TuningCategory tuningCategory;

        /// <summary>
        /// DAP settings manager
        /// </summary>
        private IDapSettings dapSettings;

        /// <summary>
        /// DAP configuration manager
        /// </summary>
        private IDapConfigurationManager dapConfigurationManager;

        /// <summary>
        /// Indicates whether or not the header for this category should be highlighted.
        /// </summary>
        private bool isHeaderHighlighted;

        /// <summary>
        /// Visibility state for controls
        /// </summary>
        private bool controlsVisible;

        /// <summary>
        /// Indicates whether or not the category should be viewable based on whether or not it has visible controls.
        /// </summary>
        private bool isCategoryVisible;

        #endregion Private members

        /// <summary>
        /// Creates a new category view model
        /// </summary>
        /// <param name="category">Category</param>
        public DapCategoryViewModel(TuningCategory category) : this(category, null)
        {
        }

        List<TuningControl> tuningControl = new List<TuningControl>();

        /// <summary>
        /// Creates a new category view model using the specified set of controls
        /// used instead of the category controls - this is used for the DPA adapter
        /// </summary>
        /// <param name="category">Category</param>
        /// <param name="controls">Controls</param>
        public DapCategoryViewModel(TuningCategory category, List<TuningControl> controls)
        {
            // The list passed in may be null; in that case Create uses the category's own
            // controls.
            tuningControl = controls;
            // Create must run before the header tag is built; it resolves services, builds
            // Controls and loads the persisted expansion state.
            this.Create(category, controls);
            this.LabelButtonTag = new ButtonTag { PropertyName = "Label", ViewModel = this };
            this.HeaderVisible = true;
        }

        #region Public properties

        /// <summary>
        /// Gets the button tag instance
        /// </summary>
        public ButtonTag LabelButtonTag { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the category has at least 1 visible control
        /// </summary>
        public bool IsCategoryVisible 
        {
            get { return this.isCategoryVisible; }
            set
            {
                this.isCategoryVisible = value;
                this.NotifyPropertyChanged(p => p.IsCategoryVisible);
            }
        }

        /// <summary>
        /// Gets the underlying id for the category
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets a value that indicates whether the header should be shown for this category 
        /// </summary>
        public bool HeaderVisible { get; private set; }

        /// <summary>
        /// Gets the category display name
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the controls in the panel
        /// </summary>
        public SortableObservableCollection<DapControlViewModel> Controls { get; set; }

        /// <summary>
        /// Gets a value indicating whether the controls for this category should be shown
        /// </summary>
        public bool ControlsVisible
        {
            get 
            {
                return this.controlsVisible;
            }

            set 
            {
                this.controlsVisible = value;
                this.NotifyPropertyChanged(p => p.ControlsVisible);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the header should be highlighted
        /// </summary>
        public bool IsHeaderHighlighted
        {
            get
            {
                return this.isHeaderHighlighted;
            }

            private set
            {
                if (this.isHeaderHighlighted != value)
                {
                    this.isHeaderHighlighted = value;
                    this.NotifyPropertyChanged(p => p.IsHeaderHighlighted);
                }
            }
        }

        #endregion Public properties

        #region Interface support functions

        /// <summary>
        /// Gets the configured flag from the specified depdency object (action button)
        /// </summary>
        /// <param name="obj">Dependency Object</param>
        /// <returns>Value indicating whether or not the custom handler control contained/is in initializaition mode</returns>
        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        /// <summary>
        /// Sets the configured flag on the depdency object (action button)
        /// </summary>
        /// <param name="obj">Dependency object</param>
        /// <param name="value">Value indicating whether or not the customer handler is in contained/intialization mode</param>
        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        #endregion Interface support functions

        /// <summary>
        /// Add a control to the collection of controls
        /// </summary>
        /// <param name="control">Control to add</param>
        public void AddControl(DapControlViewModel control)
        {
            this.Controls.Add(control);
            // A category shows only while it holds at least one control.
            this.IsCategoryVisible = this.Controls.Count > 0;
        }

        /// <summary>
        /// Handles the click event on the category button
        /// </summary>
        /// <param name="propertyName">
        /// Name of the calling button.
        /// </param>
        public void ButtonClick(string propertyName)
        {
            if (this.ControlsVisible)
            {
                this.Collapse();
            }
            else
            {
                this.Expand();
            }
        }

        /// <summary>
        /// Refresh the status of this control based on its underlying data
        /// </summary>
        public void RefreshStatus()
        {
            this.IsHeaderHighlighted = !this.ControlsVisible && this.ContainsProposedChanges();
        }

        /// <summary>
        /// Returns the key value for persisting expansion state
        /// </summary>
        /// <param name="id">Unique identifier for this category</param>
        /// <returns>Key used to persist expansion state</returns>
        private static string GetExpansionStateKey(string id)
        {
            // The key includes the category id, so each category persists its own expansion state.
            return StringHelpers.FormatLog("DAP_CATEGORY_EXPANDED:{0}", id);
        }

        /// <summary>
        /// Persists the expansion state for this collection
        /// </summary>
        /// <param name="categoryId">Unique identifier for the category</param>
        /// <param name="expanded">Expansion state</param>
        private static void PersistExpansionState(string categoryId, bool expanded)
        {
            IStateManager stateManager = IoC.Resolve<IStateManager>();
            // bool.ToString with the invariant culture writes "True" or "False", which is the
            // exact text LoadPersistedState compares against.
            stateManager.UpdateState(DapCategoryViewModel.GetExpansionStateKey(categoryId), expanded.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Creates a new control view model using the specified set of controls
        /// used instead of the category controls - this is used for the DPA adapter
        /// </summary>
        /// <param name="category">Category</param>
        /// <param name="controls">Controls</param>
        private void Create(TuningCategory category, List<TuningControl> controls)
        {
            Logging.LogImportant("Creating dap category: " + category.DisplayName);            
            this.dapSettings = IoC.Resolve<IDapSettings>();
            this.tuningCategory = category;
            this.Id = category.Id;
            this.tuningCategory.OnReOrder += new TuningCategory.ReOrderHandler(this.OnReOrder);
            this.dapConfigurationManager = IoC.Resolve<IDapConfigurationManager>();
            this.dapConfigurationManager.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(this.ModelPropertyChanged);
            this.dapConfigurationManager.OnCategoryOrderChanged += new CategoryOrderChangedHandler(this.OnCategoryOrderChanged);
            this.Controls = new SortableObservableCollection<DapControlViewModel>();            
            this.DisplayName = category.DisplayName;
            // A null list means the category's own controls are used.
            List<TuningControl> controlSet = controls ?? category.Controls;           
        
            foreach (TuningControl ctrl in controlSet)
            {
                Logging.LogInfo("Creating dap control for: " + ctrl.Id + " : " + ctrl.Name);
                // Compound controls are skipped completely, so they get neither a view model nor
                // an update subscription.
                if (!ctrl.IsCompoundControl)
                {
                    DapControlViewModel controlViewModel = new DapControlViewModel(ctrl);
                    if (ctrl.IsDisplayedInDap)
                    {
                        this.Controls.Add(controlViewModel);
                    }

                    // Controls hidden from the DAP view are still subscribed, so that
                    // RefreshControl can add them later if they become displayed.
                    ctrl.OnUpdateValues += new EventHandler(this.OnUpdateValues);
                }
            }
            // Sorting, loading the expansion state and setting visibility all run after every
            // control has been added.
            this.ReSortControls();
            this.LoadPersistedState();
            this.IsCategoryVisible = this.Controls.Count > 0;
        }

        /// <summary>
        /// Load persisted configuration status
        /// </summary>
        private void LoadPersistedState()
        {
            IStateManager stateManager = IoC.Resolve<IStateManager>();
            string controlsVisible = stateManager.GetState(DapCategoryViewModel.GetExpansionStateKey(this.Id));
            // The category defaults to expanded; only a stored value of exactly "False" collapses
            // it, and any other text counts as expanded.
            this.ControlsVisible = true;

            if (!string.IsNullOrEmpty(controlsVisible))
            {
                if (controlsVisible == bool.FalseString)
                {
                    this.ControlsVisible = false;
                }
            }
        }

        /// <summary>
        /// Determines whether there are any proposed changes in this category
        /// </summary>
        /// <returns>True if this category has proposed changes</returns>
        private bool ContainsProposedChanges()
        {
            // A category has pending changes when any control's proposed value differs from its
            // active value.
            return this.Controls.Count(p => p.ActiveValue != p.ProposedValue) > 0;
        }

        /// <summary>
        /// Collapses the tuning controls
        /// </summary>
        private void Collapse()
        {
            // On collapse, the header is highlighted only if changes are pending, so they stay
            // noticeable while the controls are hidden. Expanding always clears the highlight.
            this.IsHeaderHighlighted = this.ContainsProposedChanges();
            this.ControlsVisible = false;
            DapCategoryViewModel.PersistExpansionState(this.Id, false);
        }

        /// <summary>
        /// Expands the tuning controls
        /// </summary>
        private void Expand()
        {
            this.IsHeaderHighlighted = false;
            this.ControlsVisible = true;
            DapCategoryViewModel.PersistExpansionState(this.Id, true);
        }

        /// <summary>
        ///  Handles events to reorder the tuning controls
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="categoryId">Category id</param>
        private void OnCategoryOrderChanged(object sender, string categoryId)
        {
            // The order-changed event is shared by all categories, so each one reacts only to its
            // own id.
            if (this.Id == categoryId)
            {
                this.ReSortControls();
            }
        }

        /// <summary>
        /// Handles reorder events
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void OnReOrder(object sender, EventArgs e)
        {
            this.ReSortControls();
        }

        /// <summary>
        /// Resorts controls based on underlying sort order
        /// </summary>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Bad match")] 
        private void ReSortControls()
        {
            try
            {
                // Controls are matched by Id, and only pairs whose DapOrder differs from the
                // category's SortOrder are selected.
                var resortedControls = from ctrl in this.tuningCategory.Controls
                    from c in this.Controls
                    where ctrl.Id == c.Id && ctrl.SortOrder != c.DapOrder
                    select new { TuningCtrl = ctrl, Ctrl = c };

                foreach (var control in resortedControls)
                {
                    control.Ctrl.DapOrder = control.TuningCtrl.SortOrder;
                    // Each order correction is persisted as it is applied.
                    this.dapSettings.UpdateSortOrder(control.Ctrl.Id, control.Ctrl.DapOrder);
                }

                // The scan checks that DapOrder is strictly increasing. An equal neighbour counts
                // as out of order too, so orders of 1, 3, 3 also trigger a sort.
                int orderMonitor = -1;
                foreach (DapControlViewModel v in this.Controls)
                {
                    if (v.DapOrder <= orderMonitor)
                    {
                        // The sort is posted to the UI dispatcher and runs after this method
                        // returns. The break ensures that at most one sort is queued per call.
                        Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() => {
                            try
                            {
                                this.Controls.Sort(p => p.DapOrder, System.ComponentModel.ListSortDirection.Ascending);
                            }
                            catch (Exception ex)
                            {
                                Logging.LogError(ex + "Exception cocurred sorting list");
                            }
                        }));
                        break;
                    }

                    orderMonitor = v.DapOrder;
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex + "Exception caught resorting controls");
            }
        }

        private void RefreshControl(TuningControl control)
        {
            // The per-point curve offset controls, and any control in the
            // "VFPointVoltageOffset.Ratio" category, are never added here.
            if (control.Id != ((uint)CompoundControlId.CurveOffsetPerPointV).ToString()
                && control.Id != ((uint)CompoundControlId.CurveOffsetPerPointF).ToString())
            {
                if (control.Category.Equals("VFPointVoltageOffset.Ratio"))
                    return;

                // The Id check keeps repeated update events from adding the same control twice.
                if (!this.Controls.Any(x => x.Id == control.Id))
                {
                    this.Controls.Add(new DapControlViewModel(control));
                    this.ReSortControls();
                    this.IsCategoryVisible = this.Controls.Count > 0;
                }
            }
        }

        private void RemoveControl(string controlId)
        {
            // An unknown id is ignored.
            DapControlViewModel model = this.Controls.FirstOrDefault(p => p.Id == controlId);
            if (model != null)
            {
                this.Controls.Remove(model);
                this.ReSortControls();
                this.IsCategoryVisible = this.Controls.Count > 0;
            }
        }

        /// <summary>
        /// Handles changes to the configuration manager
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the OnUpdateValues method
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event parameter</param>
        private void OnUpdateValues(object sender, EventArgs e)
        {
            var control = sender as TuningControl;

            if (control != null)
            {
                if (control.IsDisplayedInDap)
                {
                    // A collapsed category highlights its header when changes are pending; an
                    // expanded one never does.
                    if (!this.ControlsVisible)
                    {
                        this.IsHeaderHighlighted = this.ContainsProposedChanges();
                    }
                    else
                    {
                        this.IsHeaderHighlighted = false;
                    }

                    this.RefreshControl(control);
                }
                else
                {
                   // A control that stops being displayed is removed from the category, which may
                   // hide the whole category.
                   RemoveControl(control.Id);
                }
            }
        }

        /// <summary>
        /// Gets handling expansion flag
        /// </summary>
        /// <param name="obj">Dependency object</param>
        /// <returns>Handle expansion flag</returns>
        public static bool GetHandleExpansion(DependencyObject obj)
        {
            return (bool)obj.GetValue(HandleExpansionProperty);
        }

        /// <summary>
        /// Sets handling expansion flag
        /// </summary>
        /// <param name="obj">Dependency object</param>
        /// <param name="value">Flag value</param>
        public static void SetHandleExpansion(DependencyObject obj, bool value)
        {
            obj.SetValue(HandleExpansionProperty, value);
        }

        /// <summary>
        /// Handles collapse events
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private static void OnCollapsed(object sender, RoutedEventArgs e)
        {
            var expander = sender as Expander;
            if (expander != null)
            {
                // The Expander's Tag must hold the category view model; otherwise the event is
                // ignored.
                DapCategoryViewModel category = expander.Tag as DapCategoryViewModel;
                if (category != null)
                {
                    category.Collapse();
                }
            }
        }

        /// <summary>
        /// Handles expansion events
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event Args</param>
        private static void OnExpanded(object sender, RoutedEventArgs e)
        {
            var expander = sender as Expander;
            if (expander != null)
            {
                DapCategoryViewModel category = expander.Tag as DapCategoryViewModel;
                if (category != null)
                {
                    category.Expand();
                }
            }
        }

        /// <summary>
        /// Handles the expander changed event
        /// </summary>
        /// <param name="d">Target dependency object</param>
        /// <param name="e">Event arguments</param>
        private static void ExpanderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Expander expander = d as Expander;

            if (expander != null)
            {
                // Setting the flag to true attaches the handlers and setting it to false detaches
                // them. Because the handlers are static, a new delegate matches the one added
                // earlier, so the removal works. Setting true twice attaches them twice.
                if ((bool)e.NewValue)
                {
                    expander.Expanded += new RoutedEventHandler(OnExpanded);
                    expander.Collapsed += new RoutedEventHandler(OnCollapsed);
                }
                else
                {
                    expander.Expanded -= new RoutedEventHandler(OnExpanded);
                    expander.Collapsed -= new RoutedEventHandler(OnCollapsed);
                }
            }
        }
    }
}
