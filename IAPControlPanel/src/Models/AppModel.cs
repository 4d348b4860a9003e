namespace IAPControlPanel.Models
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;
    using IAPControlPanel.Storage;
    using Intel.ApplicationPairing;

    /// <summary>
    /// The pairing settings and the stored pairings of this user, or of all users, kept by the
    /// pairing SDK. The SDK must be initialized for as long as the model is used.
    /// </summary>
    public class AppModel
    {
        private readonly SecurityIdentifier _userSid;
        private readonly string _userName;
        private readonly bool _isElevated;

        /// <summary>
        /// Whether pairing was off for all users when the panel started, so that a change of the
        /// setting takes effect only after a restart.
        /// </summary>
        private readonly bool _iapDisabledAtStart;

        /// <summary>
        /// The SID of each user name in the last listing, for deleting a user's pairings by name.
        /// </summary>
        private readonly Dictionary<string, SecurityIdentifier> _userSids = new Dictionary<string, SecurityIdentifier>();

        private PairingSubscription _subscription;
        private bool _showAllUsers;
        private bool _isRebootRequired;

        public AppModel(SecurityIdentifier userSid, string userName, bool isElevated)
        {
            _userSid = userSid;
            _userName = userName;
            _isElevated = isElevated;
            // An elevated run is the "show all users" one.
            _showAllUsers = isElevated;
            _iapDisabledAtStart = !ScopedSdkInstance.IsIapHostEnabled();
            _subscription = PairingSubscription.Create(OnPairingsChanged, IntPtr.Zero);
        }

        /// <summary>
        /// Raised when the listed pairings change, also on an SDK thread.
        /// </summary>
        public event EventHandler PairingDataChanged;

        /// <summary>
        /// Gets or sets whether pairing is on for all users (the host) when all users are shown,
        /// and for this user otherwise.
        /// </summary>
        public bool EnablePairing
        {
            get
            {
                return _showAllUsers ? ScopedSdkInstance.IsIapHostEnabled() : ScopedSdkInstance.IsIapUserEnabled(_userSid);
            }

            set
            {
                if (value == EnablePairing)
                {
                    return;
                }

                if (_showAllUsers)
                {
                    ScopedSdkInstance.EnableIapHost(value);
                }
                else
                {
                    ScopedSdkInstance.EnableIapUser(value, _userSid);
                }

                _isRebootRequired |= _iapDisabledAtStart;
            }
        }

        /// <summary>
        /// Gets whether EnablePairing may be changed: for all users only when elevated, for this
        /// user only while pairing is on for all users.
        /// </summary>
        public bool EnablePairingAllowed
        {
            get { return _showAllUsers ? _isElevated : ScopedSdkInstance.IsIapHostEnabled(); }
        }

        public bool ShowAllUsers
        {
            get
            {
                return _showAllUsers;
            }

            set
            {
                if (value != _showAllUsers)
                {
                    _showAllUsers = value;
                    RaisePairingDataChanged();
                }
            }
        }

        /// <summary>
        /// Gets whether EnablePairing was changed while pairing was off for all users at the start.
        /// </summary>
        public bool IsRebootRequired
        {
            get { return _isRebootRequired; }
        }

        /// <summary>
        /// Gets the pairings shown, read from the SDK; this user has an entry even without any.
        /// </summary>
        public IEnumerable<IPairingItem> Pairings
        {
            get
            {
                var items = new List<IPairingItem>();
                bool userHasPairings = false;
                lock (_userSids)
                {
                    _userSids.Clear();
                    _userSids[_userName] = _userSid;
                    foreach (var pairing in PairingStore.GetPairings(_showAllUsers ? null : _userSid))
                    {
                        _userSids[pairing.UserName] = new SecurityIdentifier(pairing.UserSid);
                        userHasPairings |= pairing.UserSid == _userSid.Value;
                        items.Add(new PairingItem
                        {
                            Id = pairing.Id,
                            UserName = pairing.UserName,
                            DeviceName = pairing.DeviceName,
                            ApplicationName = pairing.ApplicationName,
                            TrustStatus = (TrustStatus)pairing.TrustStatus
                        });
                    }
                }

                if (!userHasPairings)
                {
                    items.Add(new UserWithoutPairingsItem { UserName = _userName });
                }

                return items;
            }
        }

        /// <summary>
        /// Deletes the pairing; the SDK's watch then raises PairingDataChanged.
        /// </summary>
        public void RemovePairing(PairingItem pairingItem)
        {
            PairingStore.DeletePairing(pairingItem.Id);
        }

        /// <summary>
        /// Deletes every pairing of the user named in the last listing.
        /// </summary>
        public void RemovePairings(string userName)
        {
            SecurityIdentifier userSid;
            lock (_userSids)
            {
                userSid = _userSids[userName];
            }

            PairingStore.DeleteUserPairings(userSid);
        }

        /// <summary>
        /// Stops watching the pairings; called before the SDK is uninitialized.
        /// </summary>
        public void Close()
        {
            if (_subscription != null)
            {
                _subscription.Dispose();
                _subscription = null;
            }
        }

        private void OnPairingsChanged(IntPtr context)
        {
            RaisePairingDataChanged();
        }

        private void RaisePairingDataChanged()
        {
            var handler = PairingDataChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
