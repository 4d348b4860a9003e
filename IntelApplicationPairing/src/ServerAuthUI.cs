using System;
using System.Diagnostics.Contracts;

namespace Intel.ApplicationPairing
{
    /// <summary>
    /// Static holder for one authorization listener for the whole process; SyncRoot guards both
    /// setup and teardown.
    /// </summary>
    public static class ServerAuthUI
    {
        private static AuthorizationListener _nativeauthlistener = null;
        private static readonly object SyncRoot = new object();

        #region public_parameters
        /// <summary>
        /// A reference to the authorization listener used to monitor authorization requests
        /// </summary>
        public static AuthorizationListener AuthorizationListener
        {
            get
            {
                // Reading this before Initialize, or after Uninitialize, throws instead of
                // returning null.
                if ( null == _nativeauthlistener)
                {
                    throw new InvalidOperationException("call Init() first");
                }

                AuthorizationListener al = _nativeauthlistener;
                return al;
            }
        }
        #endregion public_parameters

        #region public_methods
        /// <summary>
        /// Creates the authorization listener and starts listening for authorization requests.
        /// </summary>
        /// <param name="parentWindow">The parent window of the authorization UI</param>
        /// <param name="commands">The list of commands to display</param>
        /// <param name="closeNotify">Optional callback to be called when window closes</param>
        /// <param name="contextCloseNotify">Context passed to the close callback</param>
        public static void Initialize(IntPtr parentWindow, AuthorizationCommands commands, AuthUICloseNotifyT closeNotify, IntPtr contextCloseNotify)
        {
            Contract.Ensures(null != _nativeauthlistener);

            // Calling Initialize again replaces the listener without uninitializing the native UI
            // first.
            lock(SyncRoot)
            {
                _nativeauthlistener = new AuthorizationListener(parentWindow, commands, true, closeNotify, contextCloseNotify);
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Uninitializes the native authorization UI and releases the authorization listener
        /// </summary>
        public static void Uninitialize()
        {
            lock(SyncRoot)
            {
                // Calling this more than once is harmless; only the first call after Initialize
                // reaches native code.
                if (!IsInitialized) { return; }

                IapStatus state = NativeMethods.IapServerAuthUIUninitialize();
                if (IapStatus.NoError != state)
                {
                    // If the native call fails, the state stays initialized and the listener is
                    // kept, so the call can be retried.
                    throw new IapStatusException(state);
                }

                IsInitialized = false;
                _nativeauthlistener = null;
            }
        }

        private static bool _isinitialized = false;
        static public bool IsInitialized 
        {
            get
            {
                    bool init = _isinitialized;
                    return init;
            }
            private set
            {
                    _isinitialized = value;
            }
        }

        /// <summary>
        /// Returns an array of the pairing methods supported by the UI.
        /// </summary>
        public static PairingMethod[] GetSupportedPairingMethods()
        {
            Contract.Ensures(null != Contract.Result<PairingMethod[]>());

            // Starts as an empty array, so a count of zero returns an empty array rather than
            // null, as the contract requires.
            PairingMethod[] methods = { };

            int count = 0;
            // First call asks only for the count; its status is ignored and count stays 0 if
            // nothing is written.
            NativeMethods.IapServerAuthUIGetSupportedPairingMethods(null, ref count);
            
            if( count > 0 )
            {
                methods = new PairingMethod[count];

                // Second call fills the array sized from the first call; count may be updated but
                // the array length is not trimmed.
                IapStatus state = NativeMethods.IapServerAuthUIGetSupportedPairingMethods(methods, ref count);
                if (IapStatus.NoError != state)
                {
                    throw new IapStatusException(state);
                }
            }

            return methods;
        }
        #endregion public_methods
    }
}
