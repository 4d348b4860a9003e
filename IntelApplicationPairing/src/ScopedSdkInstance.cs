/*
 * Ties SDK initialization to an object's lifetime: the constructor checks the requested version
 * and initializes the SDK, and Dispose or, failing that, the finalizer uninitializes it. The
 * static members query and switch host-wide and per-user enablement through native calls, turning
 * any status other than NoError into IapStatusException.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace Intel.ApplicationPairing
{
    public sealed class ScopedSdkInstance : IDisposable
    {
        public ScopedSdkInstance(int majorVersion, int minorVersion)
        {
            // Runs before Initialize, so an exception from the version check means Initialize is
            // never called.
            SdkInstance.ThrowIfUnsupportedVersion(majorVersion, minorVersion);
            SdkInstance.Initialize();
        }

        public static int Version
        {
            get { return SdkInstance.Version; }
        }

        #region IDisposable Members

        public void Dispose()
        {
            SdkInstance.Uninitialize();
            // Suppressing finalization keeps the finalizer from uninitializing a second time after
            // an explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion

        ~ScopedSdkInstance()
        {
            SdkInstance.Uninitialize();
        }

        public static void EnableIapHost(bool enable)
        {
            IapStatus status = NativeMethods.IapHostEnable(enable);
            if (status != IapStatus.NoError)
            {
                throw new IapStatusException(status);
            }
        }

        public static void EnableIapUser(bool enable, SecurityIdentifier userSid)
        {
            if (userSid == null)
            {
                throw new ArgumentNullException("userSid");
            }

            // The SID is passed to native code in its string form.
            IapStatus status = NativeMethods.IapUserEnable(enable, userSid.Value);
            if (status != IapStatus.NoError)
            {
                throw new IapStatusException(status);
            }
        }

        public static bool IsIapHostEnabled()
        {
            bool isEnabled = false;
            // isEnabled is returned only when the call reports NoError; any other status throws
            // instead.
            IapStatus status = NativeMethods.IapHostIsEnabled(ref isEnabled);

            if (status != IapStatus.NoError)
            {
                throw new IapStatusException(status);
            }

            return isEnabled;
        }

        public static bool IsIapUserEnabled(SecurityIdentifier userSid)
        {
            if (userSid == null)
            {
                throw new ArgumentNullException("userSid");
            }

            bool isEnabled = false;
            IapStatus status = NativeMethods.IapUserIsEnabled(ref isEnabled, userSid.Value);

            if (status != IapStatus.NoError)
            {
                throw new IapStatusException(status);
            }

            return isEnabled;
        }

    }
}
