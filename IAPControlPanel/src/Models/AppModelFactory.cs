namespace IAPControlPanel.Models
{
    using System;
    using System.Security.Principal;
    using IAPControlPanel.Services;

    /// <summary>
    /// Creates the application's model for the user running it, once the SDK is initialized.
    /// </summary>
    public static class AppModelFactory
    {
        public static AppModel CreateModel()
        {
            var identity = WindowsIdentity.GetCurrent();
            return new AppModel(GetUserSid(identity), identity.Name, ProcessHelper.IsElevated);
        }

        private static SecurityIdentifier GetUserSid(WindowsIdentity identity)
        {
            try
            {
                return identity.User;
            }
            catch (NotImplementedException)
            {
                // Mono on Unix has no SIDs; its token is the uid, named as Windows names Unix
                // users (S-1-22-1-uid).
                return new SecurityIdentifier("S-1-22-1-" + identity.Token.ToInt64());
            }
        }
    }
}
