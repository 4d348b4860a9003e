/*
 * Backs the trend configuration screen. Initialize pulls every trend line from the trend manager
 * into RemainingMonitors as configuration items and subscribes to the manager's order and
 * enabled-state notifications. Order changes re-sort the list here, and enable changes are
 * forwarded to listeners through OnEnabledTrendsChanged. Bulk enable or disable and
 * reset-to-defaults are sent to the manager, and a reset rebuilds the list afterwards. Initialize
 * must run before the other methods, because it creates RemainingMonitors.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.Utilities;
using PerfTune.ViewModelHelpers;
using PerfTuneCommon.Interfaces;

namespace PerfTune.ViewModels.Trend
{
    /// <summary>
    /// Trend Configuration viewmodel.
    /// </summary>
    public class TrendConfigurationViewModel : ViewModelBase<TrendConfigurationViewModel>, IButtonViewModel
    {
        #region Events

        /// <summary>
        /// Notifies when trend is enabled or disabled.
        /// </summary>
        public event Action OnEnabledTrendsChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the revert button tag.
        /// </summary>
        public ButtonTag RevertButtonTag { get; set; }

        /// <summary>
        /// Set only in Initialize. It is true when the monitoring manager reports running and the
        /// trend manager is not paused. It raises no change notification.
        /// </summary>
        public bool IsMonitoringRunning { get; set; }

        /// <summary>
        /// Gets or sets the configurable trend items.
        /// </summary>
        public SortableObservableCollection<TrendConfigItemViewModel> RemainingMonitors { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TrendConfigurationViewModel class.
        /// </summary>
        public TrendConfigurationViewModel()
        {
            // ButtonClick switches on the PropertyName "Revert", so the two strings must match.
            RevertButtonTag = new ButtonTag { PropertyName = "Revert", ViewModel = this };
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Loads the trend items and subscribes to trend manager notifications.
        /// </summary>
        public void Initialize()
        {
            var trendManager = IoC.Resolve<ITrendManager>();
            trendManager.OnNotifyOrderChanged += OnNotifyOrderChanged;

            RemainingMonitors = new SortableObservableCollection<TrendConfigItemViewModel>();
            // Each trend line is wrapped in a TrendConfigItemViewModel in the order the manager
            // returns it. The list is sorted by SortOrder only when an order-change notification
            // arrives.
            trendManager.GetAllTrendLines().ForEach(p => RemainingMonitors.Add(new TrendConfigItemViewModel(p)));

            trendManager.OnTrendEnabledChanged += OnTrendEnabledChanged;

            // This is a snapshot taken at this moment and does not follow later changes to
            // monitoring or pause state.
            IsMonitoringRunning = (IoC.Resolve<IMonitoringManager>().IsRunning() && !trendManager.IsTrendPaused());
        }
                
        public void RevertToDefaults()
        {
            var inputManager = IoC.Resolve<IInputManager>();
            var msgBox = IoC.Resolve<IMessageBox>();
            bool? result = inputManager.MessageBoxYesNo(msgBox, "Reset defaults", "Are you sure you want to reset the system graphs to defaults?", "Reset to defaults", "Cancel", false);
            // The result is nullable, so both No and a dismissed dialog (null) leave the trends
            // untouched. Only an explicit Yes continues.
            if (result != true)
            {
                return;
            }

            DisplayWaitCursor(true);
            IoC.Resolve<ITrendManager>().RevertToDefaults();
            // Old items are dropped and new ones are built from the manager's trend lines after
            // the reset. Existing item instances are not reused.
            RemainingMonitors.Clear();
            LoadTrends();
            DisplayWaitCursor(false);
        }

        public void ButtonClick(string propertyName)
        {
            switch (propertyName)
            {
                // Only the "Revert" tag is handled, and any other property name is ignored.
                case ("Revert"): RevertToDefaults(); break;
                default: break;
            }
        }
        
        /// <summary>
        /// Enables or disables all the trends.
        /// </summary>
        public void SelectAll(bool select)
        {
            DisplayWaitCursor(true);

            // Every listed trend is passed to the manager in one call with the same flag. The
            // items in RemainingMonitors are not modified here.
            var ids = RemainingMonitors.Select(p => p.Id).ToList();
            IoC.Resolve<ITrendManager>().UpdateTrendEnabled(ids, select);

            DisplayWaitCursor(false);
        }

        #endregion

        #region Private Methods

        private void LoadTrends()
        {
            var trendManager = IoC.Resolve<ITrendManager>();
            trendManager.GetAllTrendLines().ForEach(p => RemainingMonitors.Add(new TrendConfigItemViewModel(p)));
        }

        #endregion

        #region #region Drag Drop

        /// <summary>
        /// Notifies of order change on drag/drop in left tram.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The EventArgs.</param>
        private void OnNotifyOrderChanged(object sender, EventArgs e)
        {
            // Sorts in place by each item's SortOrder, ascending, so the list follows the order
            // the manager holds after a drag/drop.
            RemainingMonitors.Sort(p => p.SortOrder, ListSortDirection.Ascending);
        }

        /// <summary>
        /// Notifies when TrendData is changesd.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="trendArgs"></param>
        private void OnTrendEnabledChanged(object sender, TrendChangedEventArgs trendArgs)
        {
            // The manager's event arguments are dropped. Listeners only learn that some trend's
            // enabled state changed and must re-read what they need.
            if (OnEnabledTrendsChanged != null)
            {
                OnEnabledTrendsChanged();
            }
        }
                       
        #endregion


        #region ButtonHandler

        /// <summary>
        /// Attached bool property with default false, registered on this type.
        /// ButtonViewModelHandler.Callback is its change callback.
        /// </summary>
        public static readonly DependencyProperty ButtonhandlerProperty =
           DependencyProperty.RegisterAttached("Buttonhandler",
           typeof(bool),
           typeof(TrendConfigurationViewModel), new UIPropertyMetadata(false, ButtonViewModelHandler.Callback));

        public static bool GetButtonhandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ButtonhandlerProperty);
        }

        public static void SetButtonhandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ButtonhandlerProperty, value);
        }

        #endregion
    }
}
