namespace Intel.ApplicationPairing
{
    using System;

    /// <summary>
    /// The native server authorization UI, started by ServerAuthUI.Initialize; it asks the user to
    /// accept or deny a client that wants to pair. ServerAuthUI.Uninitialize closes it.
    /// </summary>
    public class AuthorizationListener
    {
        /// <summary>
        /// Kept so the delegates stay alive for as long as native code may call them back.
        /// </summary>
        private readonly AuthorizationCommands _commands;
        private readonly AuthUICloseNotifyT _closeNotify;

        public AuthorizationListener(IntPtr parentWindow, AuthorizationCommands commands, bool startListening, AuthUICloseNotifyT closeNotify, IntPtr contextCloseNotify)
        {
            _commands = commands;
            _closeNotify = closeNotify;
            IapStatus status = NativeMethods.IapServerAuthUIInitialize(parentWindow, ref commands, startListening, closeNotify, contextCloseNotify);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }
    }
}
