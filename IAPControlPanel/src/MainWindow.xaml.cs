namespace IAPControlPanel
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using DataTemplateSelectors;
    using Intel.ApplicationPairing;
    using Services;
    using Storage;
    using ViewModels;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Array of sort names, the index corresponds to the SelectedIndex property of the
        /// SelectViewComboBox control.
        /// </summary>
        private readonly string[] _sortNames = new string[] { "DeviceName", "ApplicationName" };

        /// <summary>
        /// Left at None unless the UI culture is right-to-left; every message box in this window
        /// receives it.
        /// </summary>
        private MessageBoxOptions mbOpts;

        /// <summary>
        /// Initializes a new instance of the MainWindow class.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent so the initial combo box index sets the template and
            // sort once the list exists.
            ShowPairingsView();
            // Loaded after InitializeComponent so a saved placement overrides the Width and Height
            // set in XAML.
            WindowSizeHelper.Load(this);
            if (Thread.CurrentThread.CurrentUICulture.TextInfo.IsRightToLeft)
            {
                this.mbOpts = MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading;
            }
            // Groups by UserName, so each group's Name is the user name string that
            // DeleteCommandExecuted passes on for a per-user delete.
            var view = (ListCollectionView)CollectionViewSource.GetDefaultView(this.PairingsListView.ItemsSource);
            if (view.GroupDescriptions != null)
            {
                view.GroupDescriptions.Add(new PropertyGroupDescription("UserName"));
            }

            if (ProcessHelper.IsElevated)
            {
                this.EnablePairingCheckbox.Content = Application.Current.TryFindResource("DisablePairingForAll");
            }
        }

        /// <summary>
        /// Sorts the ListView of pairings and changes the data template view.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "ItemTemplateSelector", Justification = "ItemTemplateSelector is a variable name")]
        private void ShowPairingsView()
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before the list view exists; this check skips that call.
            if (this.PairingsListView != null && this.SelectViewComboBox != null)
            {
                var templateSelector = this.PairingsListView.ItemTemplateSelector as PairingTemplateSelector;
                if (templateSelector == null)
                {
                    throw new IapStatusException("ItemTemplateSelector is not the correct type");
                }

                // The combo box index, the template selector index and the _sortNames array must
                // keep the same order.
                templateSelector.SelectedTemplateIndex = this.SelectViewComboBox.SelectedIndex;

                // Cleared first so only one sort key is active; without this each switch would add
                // another secondary sort.
                this.PairingsListView.Items.SortDescriptions.Clear();
                // The index must be 0 or 1; an index of -1 (no selection) would throw.
                this.PairingsListView.Items.SortDescriptions.Add(new SortDescription(_sortNames[this.SelectViewComboBox.SelectedIndex], ListSortDirection.Ascending));
            }
        }

        /// <summary>
        /// Handles the Click event of the ShowAllUsersButton control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="RoutedEventArgs"/> instance containing the event data.
        /// </param>
        private void ShowAllUsersButtonClick(object sender, RoutedEventArgs e)
        {
            // Saved before the elevated copy starts so that copy can restore the same placement in
            // Load.
            WindowSizeHelper.Save(this);
            // This window closes only when the launch went through; if it was cancelled or failed,
            // it stays open.
            if (ProcessHelper.RunSelfAsElevated())
            {
                this.Close();
            }
        }

        /// <summary>
        /// Handles the Executed event of the DeleteCommand control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="ExecutedRoutedEventArgs"/> instance containing the event data.
        /// </param>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DataContext", Justification = "Exception message describes DataContext variable")]
        private void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var viewModel = this.DataContext as AppViewModel;
            if (viewModel == null)
            {
                throw new IapStatusException("The DataContext is not the expected type");
            }

            // A group header's Delete button passes its CollectionViewGroup, so it deletes every
            // pairing for that user. A single PairingItem deletes only that item.
            if (e.Parameter is CollectionViewGroup)
            {
                var group = e.Parameter as CollectionViewGroup;
                // No is the default button, so pressing Enter does not delete anything.
                if (MessageBox.Show((string)this.FindResource("DeleteUserPairingsConfirmation"), (string)this.FindResource("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, this.mbOpts) == MessageBoxResult.Yes)
                {
                    var username = group.Name as string;
                    if (username == null)
                    {
                        throw new IapStatusException("username should be a string");
                    }

                    viewModel.RemoveUsersPairing(username);
                }
            }
            else if (e.Parameter is PairingItem)
            {
                var pairingItem = e.Parameter as PairingItem;
                if (MessageBox.Show((string)this.FindResource("DeletePairingConfirmation"), (string)this.FindResource("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, this.mbOpts) == MessageBoxResult.Yes)
                {
                    viewModel.RemovePairing(pairingItem);
                }
            }
            else
            {
                throw new IapStatusException("The e.Parameter is an incorrect type");
            }
        }

        /// <summary>
        /// Handles the Closing event of the Window control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.
        /// </param>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DataContext", Justification = "Exception message describes DataContext variable")]
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            var viewModel = this.DataContext as AppViewModel;
            if (viewModel == null)
            {
                throw new IapStatusException("The DataContext is not the expected type");
            }

            // Only informs the user; closing is not cancelled.
            if (viewModel.IsRebootRequired)
            {
                MessageBox.Show((string)this.FindResource("RebootRequired"), (string)this.FindResource("ApplicationName"), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, this.mbOpts);
            }

            WindowSizeHelper.Save(this);
        }

        /// <summary>
        /// Handles the SelectionChanged event of the SelectViewComboBox control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="SelectionChangedEventArgs"/> instance containing the event data.
        /// </param>
        private void SelectViewComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowPairingsView();
        }

        /// <summary>
        /// Handles the Click event of the EnablePairingCheckbox control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="RoutedEventArgs"/> instance containing the event data.
        /// </param>
        private void EnablePairingCheckboxClick(object sender, RoutedEventArgs e)
        {
            // With pairing on, the show-all box is always editable. With pairing off, a checked
            // show-all box is locked and an unchecked one stays editable.
            if (this.EnablePairingCheckbox.IsChecked.Value)
            {
                this.ShowAllUsersCheckBox.IsEnabled = true;
            }
            else
            {
                this.ShowAllUsersCheckBox.IsEnabled = !this.ShowAllUsersCheckBox.IsChecked.Value;
            }
        }

        /// <summary>
        /// Handles the Click event of the ShowAllUsersCheckBox control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="RoutedEventArgs"/> instance containing the event data.
        /// </param>
        private void ShowAllUsersCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // The label names the scope the checkbox acts on: all users or only this user.
            this.EnablePairingCheckbox.Content = this.ShowAllUsersCheckBox.IsChecked.Value ? this.FindResource("EnableAllUsersPairingLabel") : this.FindResource("EnableThisUserPairingLabel");
        }

        /// <summary>
        /// Handles the Unchecked event of the EnablePairingCheckbox control.
        /// </summary>
        /// <param name="sender">
        /// Source of the event.
        /// </param>
        /// <param name="e">
        /// The <see cref="RoutedEventArgs"/> instance containing the event data.
        /// </param>
        private void EnablePairingCheckboxUnchecked(object sender, RoutedEventArgs e)
        {
            // The confirmation text matches the current scope, so the user sees whether all users
            // will be affected.
            var message = this.ShowAllUsersCheckBox.IsChecked.Value ? (string)this.FindResource("ConfirmDisablePairingForAllUsers") : (string)this.FindResource("ConfirmDisablePairingForUser");
            var result = MessageBox.Show(message, (string)this.FindResource("ApplicationName"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, this.mbOpts);
            if (result == MessageBoxResult.No)
            {
                // Answering No re-checks the box, and its two-way binding writes EnablePairing
                // back as true.
                this.EnablePairingCheckbox.IsChecked = true;
            }

            // Marks the routed Unchecked event as handled so it does not bubble to parent
            // elements.
            e.Handled = true;
        }
    }
}
