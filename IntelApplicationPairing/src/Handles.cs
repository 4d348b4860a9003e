namespace Intel.ApplicationPairing
{
    using System.Runtime.ConstrainedExecution;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Owns a native advertiser; releasing it destroys the advertiser.
    /// </summary>
    internal sealed class AdvertiserHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal AdvertiserHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return IapStatus.NoError == NativeMethods.IapAdvertiserDestroy(handle);
        }
    }

    /// <summary>
    /// Owns a native listener; releasing it destroys the listener.
    /// </summary>
    internal sealed class ListenerHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal ListenerHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return IapStatus.NoError == NativeMethods.IapListenerDestroy(handle);
        }
    }

    /// <summary>
    /// Owns a native connection; releasing it destroys the connection.
    /// </summary>
    public sealed class ConnectionHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal ConnectionHandle() : base(true) { }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            return IapStatus.NoError == NativeMethods.IapConnectionDestroy(handle);
        }
    }
}
