namespace Intel.ApplicationPairing
{
    /// <summary>
    /// The process's hold on the native SDK: Initialize before any other call, Uninitialize once
    /// done. ScopedSdkInstance ties the two to an object's lifetime.
    /// </summary>
    public static class SdkInstance
    {
        public static void Initialize()
        {
            ThrowIfFailed(NativeMethods.IapInitialize());
        }

        public static void Uninitialize()
        {
            ThrowIfFailed(NativeMethods.IapUninitialize());
        }

        /// <summary>
        /// The native SDK's version: the major version in the high 16 bits, the minor in the low.
        /// </summary>
        public static int Version
        {
            get
            {
                int version = 0;
                ThrowIfFailed(NativeMethods.IapGetVersion(ref version));
                return version;
            }
        }

        /// <summary>
        /// A caller built for majorVersion.minorVersion runs on the same major version with at
        /// least that minor version.
        /// </summary>
        public static void ThrowIfUnsupportedVersion(int majorVersion, int minorVersion)
        {
            int version = Version;
            if (majorVersion != (version >> 16) || minorVersion > (version & 0xFFFF))
            {
                throw new IapStatusException(IapStatus.Incompatible);
            }
        }

        internal static void ThrowIfFailed(IapStatus status)
        {
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }
        }
    }
}
