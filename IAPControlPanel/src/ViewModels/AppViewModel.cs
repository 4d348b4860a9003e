namespace IAPControlPanel.ViewModels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Windows;
    using IAPControlPanel.Models;
    using IAPControlPanel.Storage;

    /// <summary>
    /// Represents a view model for the main window of the application.
    /// </summary>
    public class AppViewModel : ViewModelBase
    {
        private readonly AppModel _model;
        private PairingsViewModel _pairingsViewModel;

        /// <summary>
        /// Initializes a new instance of the AppViewModel class over the application's model; the
        /// main window's XAML creates it.
        /// </summary>
        public AppViewModel()
        {
            _model = ((App)Application.Current).Model;
            _pairingsViewModel = new PairingsViewModel();
            _pairingsViewModel.LoadFromList(_model.Pairings);
            _model.PairingDataChanged += ModelPairingDataChanged;
        }

        /// <summary>
        /// Gets or sets the pairings view model instance
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Should not be read-only")]
        public PairingsViewModel PairingsViewModel
        {
            get
            {
                return _pairingsViewModel;
            }

            set
            {
                // Null is rejected, because the class invariant requires a non-null pairings view
                // model.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                Contract.Ensures(_pairingsViewModel != null);

                _pairingsViewModel = value;
                RaisePropertyChanged("PairingsViewModel");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether pairing is enabled
        /// </summary>
        public bool EnablePairing
        {
            get
            {
                var enabled = false;
                // Returns false instead of throwing when no model is present; the other properties
                // here do the same.
                if (_model != null)
                {
                    enabled = _model.EnablePairing;
                }

                return enabled;
            }

            set
            {
                // Without a model the value is dropped and no change notification is raised.
                if (_model != null)
                {
                    _model.EnablePairing = value;
                    RaisePropertyChanged("EnablePairing");
                    // Raised as well so the checkbox's IsEnabled binding re-reads the allowed
                    // state after the change.
                    RaisePropertyChanged("EnablePairingAllowed");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the the checkbox for enabling pairing is allowed
        /// </summary>
        public bool EnablePairingAllowed
        {
            get
            {
                var allowed = false;
                if (_model != null)
                {
                    allowed = _model.EnablePairingAllowed;
                }

                return allowed;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show all users
        /// </summary>
        public bool ShowAllUsers
        {
            get
            {
                var showAll = false;
                if (_model != null)
                {
                    showAll = _model.ShowAllUsers;
                }

                return showAll;
            }

            set
            {
                if (_model == null)
                {
                    return;
                }

                // Changing the scope changes which pairings are shown and the enable state, so all
                // three bindings are refreshed.
                _model.ShowAllUsers = value;
                RaisePropertyChanged("EnablePairing");
                RaisePropertyChanged("ShowAllUsers");
                RaisePropertyChanged("PairingsViewModel");
            }
        }

        /// <summary>
        /// Gets a value indicating whether a reboot is needed because someone has changed the EnablePairing
        /// setting while IAP was disabled
        /// </summary>
        public bool IsRebootRequired
        {
            get
            {
                var required = _model.IsRebootRequired;
                return required;
            }
        }

        /// <summary>
        /// Called when the pairing data in the model has been modified.
        /// </summary>
        /// <param name="sender">
        /// The model object.
        /// </param>
        /// <param name="e">
        /// Additional event arguments.
        /// </param>
        private void ModelPairingDataChanged(object sender, EventArgs e)
        {
            // Rebuilds the list view model from the model's current pairings on every change.
            _pairingsViewModel.LoadFromList(_model.Pairings);
        }

        /// <summary>
        /// Removes the specified pairing
        /// </summary>
        /// <param name="pairingItem">
        /// The pairing item to remove.
        /// </param>
        internal void RemovePairing(PairingItem pairingItem)
        {
            if (pairingItem == null)
            {
                throw new ArgumentNullException("pairingItem");
            }

            _model.RemovePairing(pairingItem);
        }

        /// <summary>
        /// Removes all pairings for specified user
        /// </summary>
        /// <param name="username">
        /// The username to remove.
        /// </param>
        internal void RemoveUsersPairing(string username)
        {
            // An empty name is rejected as well, and is reported as ArgumentNullException.
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException("username");
            }

            _model.RemovePairings(username);
        }

        /// <summary>
        /// States the conditions that hold for every instance of this class.
        /// </summary>
        [ContractInvariantMethod]
        private void ObjectInvariant()
        {
            // When runtime contract checking is on, Code Contracts checks these after every public
            // member.
            Contract.Invariant(null != _model);
            Contract.Invariant(null != _pairingsViewModel);
        }
    }
}
