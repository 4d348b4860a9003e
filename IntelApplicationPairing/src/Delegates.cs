/*
 * Declares callback signatures that take a native connection handle and return an IapStatus.
 */
using System;
using System.Runtime.InteropServices;

namespace Intel.ApplicationPairing
{
    public delegate IapStatus DenyT([In] IntPtr connection);
    /// <summary>
    /// The marshaler sizes methods from count, the third parameter, and copies the array both ways.
    /// </summary>
    public delegate IapStatus GetPairingMethodsT([In] IntPtr connection, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2), In, Out] PairingMethod[] methods, ref int count);
}
