using PerfTune.ViewModelHelpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PerfTune.ViewModels
{
    using System.Linq.Expressions;
    using System.Threading;
    using BravaRex.Common;
    using Managers;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;
    using Utilities;
    using Logging = PerfTuneCommon.Logging;

    /// <summary>
    /// View model for a DAP category. This bindable
    /// object is specific to the Display And tune Page
    /// (DAP)
    /// </summary>
    public class NoviceDapCategoryViewModel : ViewModelBase<NoviceDapCategoryViewModel>,
        IButtonViewModel
    {
        private TuningCategory tuningCategory;
        private IDapSettings dapSettings;
        private IDapConfigurationManager dapConfigurationManager;

        /// <summary>
        /// Attached property that routes button clicks from the view to ButtonClick through
        /// ButtonViewModelHandler.
        /// </summary>
        public static readonly DependencyProperty ButtonHandlerProperty =
            DependencyProperty.RegisterAttached("ButtonHandler", typeof(bool), typeof(NoviceDapCategoryViewModel),
            new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        /// <summary>
        /// Setting this attached property to true on an Expander hooks its Expanded and Collapsed
        /// events to this view model, found through the Expander's Tag.
        /// </summary>
        public static readonly DependencyProperty HandleExpansionProperty =
            DependencyProperty.RegisterAttached("HandleExpansion", typeof(bool), typeof(NoviceDapCategoryViewModel),
            new UIPropertyMetadata(false, ExpanderChanged));

        private bool isHeaderHighlighted;
        private bool controlsVisible;
        private bool isCategoryVisible;

        /// <summary>
        /// Initializes a new instance of the <see cref="NoviceDapCategoryViewModel"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        public NoviceDapCategoryViewModel(TuningCategory category)
            : this(category, null)
        {
        }

        private List<TuningControl> tuningControl = new List<TuningControl>();

        /// <summary>
        /// Initializes a new instance of the <see cref="NoviceDapCategoryViewModel"/> class.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="controls">The controls.</param>
        public NoviceDapCategoryViewModel(TuningCategory category, List<TuningControl> controls)
        {
            // A null list falls back to the category's own controls here, so later refreshes from
            // RefreshControls use the same controls that Create builds from.
            this.tuningControl = controls ?? category.Controls;
            // Create must run before the constructor finishes because it resolves the settings and
            // configuration services, subscribes to events and loads the persisted expansion
            // state.
            this.Create(category, controls);

            LabelButtonTag = new ButtonTag { PropertyName = "Label", ViewModel = this };
            HeaderVisible = true;
        }

        /// <summary>
        /// Gets the label button tag.
        /// </summary>
        /// <value>The label button tag.</value>
        public ButtonTag LabelButtonTag { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="NoviceDapCategoryViewModel"/> is visible.
        /// </summary>
        /// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
        public bool IsCategoryVisible
        {
            get
            {
                return this.isCategoryVisible;
            }

            set
            {
                this.isCategoryVisible = value;
                this.NotifyPropertyChanged(p => p.IsCategoryVisible);
            }
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string Id { get; set; }

        /// <summary>
        /// Gets a value indicating whether [header visible].
        /// </summary>
        /// <value><c>true</c> if [header visible]; otherwise, <c>false</c>.</value>
        public bool HeaderVisible { get; private set; }

        /// <summary>
        /// Gets the name of the display.
        /// </summary>
        /// <value>The name of the display.</value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the control.
        /// </summary>
        /// <value>The control.</value>
        public SortableObservableCollection<DapControlViewModel> Controls { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [controls visible].
        /// </summary>
        /// <value><c>true</c> if [controls visible]; otherwise, <c>false</c>.</value>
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
        /// Gets a value indicating whether [is header highlighted].
        /// </summary>
        /// <value><c>true</c> if [is header highlighted]; otherwise, <c>false</c>.</value>
        public bool IsHeaderHighlighted
        {
            get
            {
                return this.isHeaderHighlighted;
            }

            private set
            {
                this.isHeaderHighlighted = value;
                this.NotifyPropertyChanged(p => p.IsHeaderHighlighted);
            }
        }

        /// <summary>
        /// Gets the button handler.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public static bool GetButtonHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonHandlerProperty);
        }

        /// <summary>
        /// Sets the button handler.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetButtonHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonHandlerProperty, value);
        }

        /// <summary>
        /// Removes the control.
        /// </summary>
        /// <param name="id">The control id.</param>
        public void RemoveControl(string id)
        {
            DapControlViewModel control = Controls.FirstOrDefault(p => p.Id == id);
            if (control != null)
            {
                Controls.Remove(control);
            }

            // Empty categories are hidden, so removing the last control also hides the header.
            IsCategoryVisible = Controls.Count > 0;
        }

        /// <summary>
        /// Adds the control.
        /// </summary>
        /// <param name="control">The dap control view model.</param>
        public void AddControl(DapControlViewModel control)
        {
            this.Controls.Add(control);
            IsCategoryVisible = Controls.Count > 0;
        }

        /// <summary>
        /// Buttons the click.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public void ButtonClick(string propertyName)
        {
            // The label button toggles the list, so the same click collapses an expanded list and
            // expands a collapsed one.
            if (ControlsVisible)
            {
                Collapse();
            }
            else
            {
                Expand();
            }
        }

        /// <summary>
        /// Refreshes the status.
        /// </summary>
        public void RefreshStatus()
        {
            OnUpdateValues(this, EventArgs.Empty);
        }

        #region Helper Methods
        private static string GetExpansionStateKey(string id)
        {
            // One state key per category id, so each category remembers its own expansion
            // independently.
            return StringHelpers.FormatLog("DAP_CATEGORY_EXPANDED:{0}", id);
        }

        private static void PersistExpansionState(string categoryId, bool expanded)
        {
            IStateManager stateManager = IoC.Resolve<IStateManager>();
            // Stored as the invariant "True" or "False" text, which LoadPersistedState compares
            // against bool.FalseString.
            stateManager.UpdateState(GetExpansionStateKey(categoryId), expanded.ToString(CultureInfo.InvariantCulture));
        }

        private void Create(TuningCategory category, List<TuningControl> controls)
        {

            Logging.LogImportant("Creating Novice dap category: " + category.DisplayName);

            this.dapSettings = IoC.Resolve<IDapSettings>();

            this.tuningCategory = category;
            this.Id = category.Id;

            // Subscriptions here are never removed in this class, so the category and
            // configuration manager keep this view model alive.
            category.OnReOrder += this.OnReOrder;

            this.dapConfigurationManager = IoC.Resolve<IDapConfigurationManager>();
            this.dapConfigurationManager.PropertyChanged += this.ModelPropertyChanged;
            this.dapConfigurationManager.OnCategoryOrderChanged += this.OnCategoryOrderChanged;

            this.Controls = new SortableObservableCollection<DapControlViewModel>();

            this.DisplayName = category.DisplayName;

            List<TuningControl> source = controls ?? category.Controls;
            foreach (TuningControl control in source)
            {
                Logging.LogInfo("Creating dap control for: " + control.Id + " : " + control.Name);

                // Compound controls get no view model and no update subscription, so they never
                // appear in this list or trigger highlighting.
                if (!control.IsCompoundControl)
                {
                    DapControlViewModel controlViewModel = new DapControlViewModel(control);

                    // Hidden controls still get a view model and still subscribe to updates, so a
                    // later visibility change can add them through RefreshControls.
                    if (control.IsDisplayedInDap)
                    {
                        this.Controls.Add(controlViewModel);
                    }

                    control.OnUpdateValues += this.OnUpdateValues;
                }
            }

            // Sorting runs before the expansion state loads so the list order is settled
            // regardless of how the category starts.
            this.ReSortControls();

            this.LoadPersistedState();
            IsCategoryVisible = Controls.Count > 0;
        }

        private void LoadPersistedState()
        {
            IStateManager stateManager = IoC.Resolve<IStateManager>();
            string state = stateManager.GetState(GetExpansionStateKey(Id));

            // Expanded is the default; only a stored "False" collapses it, so a missing, empty or
            // unrecognised value leaves the list open.
            ControlsVisible = true;

            if (!string.IsNullOrEmpty(state))
            {
                if (state == bool.FalseString)
                {
                    ControlsVisible = false;
                }
            }
        }

        private bool ContainsProposedChanges()
        {
            // A control counts as pending when its proposed value differs from its active value;
            // any one such control highlights the header.
            return this.Controls.Count(p => p.ActiveValue != p.ProposedValue) > 0;
        }

        private void Collapse()
        {
            // The highlight is computed before hiding the list, because the header is the only cue
            // left once the settings are collapsed.
            IsHeaderHighlighted = ContainsProposedChanges();
            ControlsVisible = false;
            PersistExpansionState(Id, false);
        }

        private void Expand()
        {
            // An expanded list shows the pending values directly, so the header highlight is
            // cleared.
            IsHeaderHighlighted = false;
            ControlsVisible = true;
            PersistExpansionState(Id, true);
        }
        #endregion Helper Methods

        #region Event Handlers
        private void OnCategoryOrderChanged(object sender, string categoryId)
        {
            // The configuration manager raises this for every category, so only the matching id
            // resorts.
            if (this.Id == categoryId)
            {
                this.ReSortControls();
            }
        }

        private void OnReOrder(object sender, EventArgs e)
        {
            this.ReSortControls();
        }

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Windows.Threading.Dispatcher.#BeginInvoke(System.Delegate,System.Object[])", Justification = "Bad match")]
        private void ReSortControls()
        {
            try
            {
                // Pairs each category control with its view model by id and keeps only pairs whose
                // order differs, so settings are written only for changed orders.
                var propertyMatch = this.tuningCategory.Controls.SelectMany(p => this.Controls, (p, c) => new { p, c }).
                    Where(a => a.p.Id == a.c.Id && a.p.SortOrder != a.c.DapOrder).
                    Select(a => new { TuningCtrl = a.p, Ctrl = a.c });

                foreach (var i in propertyMatch)
                {
                    i.Ctrl.DapOrder = i.TuningCtrl.SortOrder;
                    // Each changed order is stored in the DAP settings as well as on the view
                    // model.
                    this.dapSettings.UpdateSortOrder(i.Ctrl.Id, i.Ctrl.DapOrder);
                }

                // Scans for any control whose order is not strictly greater than the one before;
                // equal orders also count as out of order.
                int current = -1;
                foreach (var control in this.Controls)
                {
                    if (control.DapOrder <= current)
                    {
                        // The sort is posted to the UI dispatcher rather than run in place, so it
                        // does not change the bound collection while it is being enumerated or
                        // mid-update.
                        Application.Current.Dispatcher.BeginInvoke(new ThreadStart(() =>
                        {
                            try
                            {
                                this.Controls.Sort(p => p.DapOrder, ListSortDirection.Ascending);
                            }
                            catch (Exception ex)
                            {
                                Logging.LogError(ex + "Exception cocurred sorting list");
                            }
                        }));

                        // One queued sort fixes the whole list, so the scan stops at the first
                        // disorder.
                        break;
                    }
                    else
                    {
                        current = control.DapOrder;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e + "Exception caught resorting controls");
            }
        }

        private void RefreshControls()
        {
            // Adds view models for controls that became visible and removes those that became
            // hidden, skipping any already in the desired state.
            foreach (var curControl in this.tuningControl)
            {
                if (curControl.IsDisplayedInDap)
                {
                    try
                    {
                        DapControlViewModel result = this.Controls.FirstOrDefault(p => p.Id == curControl.Id);
                        if (result == null)
                        {
                            this.Controls.Add(new DapControlViewModel(curControl));
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogError(e + "Exception occurred when looking for match to add for : " + curControl.Id);
                    }
                }
                else
                {
                    try
                    {
                        DapControlViewModel result = this.Controls.FirstOrDefault(p => p.Id == curControl.Id);
                        if (result != null)
                        {
                            this.Controls.Remove(result);
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.LogError(e + "Exception occurred when looking for match to remove for : " + curControl.Id);
                    }
                }
            }
                
            ReSortControls();
            // Visibility follows the final count, so a category whose controls all become hidden
            // disappears.
            IsCategoryVisible = Controls.Count > 0;
        }

        private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Called when [update values].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void OnUpdateValues(object sender, EventArgs e)
        {
            // The highlight only matters while collapsed; an open list always shows the header
            // unhighlighted.
            if (!ControlsVisible)
            {
                IsHeaderHighlighted = ContainsProposedChanges();
            }
            else
            {
                IsHeaderHighlighted = false;
            }

            // Any value update also re-checks which controls are displayed, since visibility may
            // have changed with the values.
            RefreshControls();
        }
        #endregion Event Handlers

        #region General Event Handlers
        /// <summary>
        /// Gets the handle expansion.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public static bool GetHandleExpansion(DependencyObject obj)
        {
            return (bool)obj.GetValue(HandleExpansionProperty);
        }

        /// <summary>
        /// Sets the handle expansion.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public static void SetHandleExpansion(DependencyObject obj, bool value)
        {
            obj.SetValue(HandleExpansionProperty, value);
        }

        /// <summary>
        /// Called when [collapsed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private static void OnCollapsed(object sender, RoutedEventArgs e)
        {
            Expander expander = sender as Expander;

            if (expander != null)
            {
                NoviceDapCategoryViewModel viewModel = expander.Tag as NoviceDapCategoryViewModel;

                if (viewModel != null)
                {
                    viewModel.Collapse();
                }
            }
        }

        /// <summary>
        /// Called when [expanded].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private static void OnExpanded(object sender, RoutedEventArgs e)
        {
            Expander expander = sender as Expander;

            if (expander != null)
            {
                NoviceDapCategoryViewModel viewModel = expander.Tag as NoviceDapCategoryViewModel;

                if (viewModel != null)
                {
                    viewModel.Expand();
                }
            }
        }

        /// <summary>
        /// Expanders the changed.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void ExpanderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Expander expander = d as Expander;

            if (expander != null)
            {
                // Handlers are added on true and removed on false, so setting true twice without
                // false in between would attach them twice.
                if ((bool)e.NewValue)
                {
                    expander.Expanded += OnExpanded;
                    expander.Collapsed += OnCollapsed;
                }
                else
                {
                    expander.Expanded -= OnExpanded;
                    expander.Collapsed -= OnCollapsed;
                }
            }
        }
        #endregion General Event Handlers
    }
}
