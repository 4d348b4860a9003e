namespace Intel.ApplicationPairing
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// One stored pairing: a user's application paired with a device.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Pairing
    {
        public int Id;

        /// <summary>0 trusted, 1 untrusted, 2 denied.</summary>
        public int TrustStatus;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.IapMaxUserNameLength + 1)]
        public string UserSid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.IapMaxUserNameLength + 1)]
        public string UserName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.IapMaxInstanceNameLength + 1)]
        public string DeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.IapMaxPropertyValueLength + 1)]
        public string ApplicationName;
    }

    /// <summary>
    /// The pairings the SDK keeps, for one user or for all users.
    /// </summary>
    public static class PairingStore
    {
        /// <summary>
        /// Lists the pairings of the user, or of all users when userSid is null.
        /// </summary>
        public static Pairing[] GetPairings(SecurityIdentifier userSid)
        {
            string sid = null == userSid ? null : userSid.Value;
            Pairing[] pairings = { };

            // As for the pairing methods: the first call gives the count, the second fills the array.
            int count = 0;
            SdkInstance.ThrowIfFailed(NativeMethods.IapPairingEnumerate(sid, null, ref count));
            if (count > 0)
            {
                pairings = new Pairing[count];
                SdkInstance.ThrowIfFailed(NativeMethods.IapPairingEnumerate(sid, pairings, ref count));
            }

            return pairings;
        }

        /// <summary>
        /// Deletes one pairing; one that is no longer stored fails with PairingNotFound.
        /// </summary>
        public static void DeletePairing(int pairingId)
        {
            SdkInstance.ThrowIfFailed(NativeMethods.IapPairingDelete(pairingId));
        }

        /// <summary>
        /// Deletes every pairing of the user.
        /// </summary>
        public static void DeleteUserPairings(SecurityIdentifier userSid)
        {
            if (userSid == null)
            {
                throw new ArgumentNullException("userSid");
            }

            SdkInstance.ThrowIfFailed(NativeMethods.IapUserPairingsDelete(userSid.Value));
        }
    }

    /// <summary>
    /// A watch on the stored pairings; the callback runs on an SDK thread until the handle is
    /// released.
    /// </summary>
    public sealed class PairingSubscription : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Keeps the callback alive for as long as native code may call it.
        /// </summary>
        private OnPairingsChangedT _onChanged;

        internal PairingSubscription()
            : base(true) // handle owned
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return IapStatus.NoError == NativeMethods.IapPairingUnwatch(this.handle);
        }

        public static PairingSubscription Create(OnPairingsChangedT onChanged, IntPtr context)
        {
            if (onChanged == null)
            {
                throw new ArgumentNullException("onChanged");
            }

            PairingSubscription subscription;
            IapStatus status = NativeMethods.IapPairingWatch(onChanged, context, out subscription);
            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            if (null == subscription || subscription.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }

            subscription._onChanged = onChanged;
            return subscription;
        }
    }
}
