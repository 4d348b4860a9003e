/*
 * Owns a native data stream handle, destroys it through the native destroy call on release and
 * returns true only for NoError. The constructors are protected, so instances come from derived
 * types, which may pass false so the handle is never released.
 */
using System.Security;
using System.Security.Permissions;

namespace Intel.ApplicationPairing
{
    internal class DataStreamHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        #region constructor

        protected DataStreamHandle (bool ownsHandle)
            : base(ownsHandle)
        {
        }

        protected DataStreamHandle()
            : base(true)
        {
        }

        #endregion // constructor

        #region protected_methods
        protected override bool ReleaseHandle()
        {
            return IapStatus.NoError == NativeMethods.IapDataStreamDestroy( handle );
        }
        #endregion // protected_methods
    }
}
