/*
 * Declares the P/Invoke entry points of the native pairing SDK, grouped by the object each call
 * acts on. Subscribe calls take a typed handle, the callback table by reference and a context, and
 * return a typed subscription through an out parameter. The matching unsubscribe takes the same
 * handle and the subscription as a raw pointer, and destroy calls take raw pointers. The two
 * enumeration calls, for pairings and for supported pairing methods, pass a caller-allocated array
 * in and out, with its length in the ref count parameter that SizeParamIndex names.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The native pairing SDK's entry points. Each returns an IapStatus; strings are passed as the
    /// default ANSI strings.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The SDK library: IapSdk.dll on Windows; under Mono, libIapSdk.so beside the assembly.
        /// </summary>
        internal const string DllName = "IapSdk";

        // The SDK instance.
        [DllImport(DllName)] internal static extern IapStatus IapInitialize();
        /// <summary>
        /// Counterpart to IapInitialize.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapUninitialize();
        /// <summary>
        /// The version comes back through the ref int.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapGetVersion(ref int version);

        // Enabling pairing for the host (all users) and for one user, given as a SID string.
        [DllImport(DllName)] internal static extern IapStatus IapHostEnable(bool enable);
        /// <summary>
        /// The bool parameters in this group marshal as 4-byte Win32 BOOL values by default.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapUserEnable(bool enable, string userSid);
        /// <summary>
        /// The answer comes back through the ref bool.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapHostIsEnabled(ref bool isEnabled);
        [DllImport(DllName)] internal static extern IapStatus IapUserIsEnabled(ref bool isEnabled, string userSid);

        // The stored pairings; a null userSid means all users.
        [DllImport(DllName)] internal static extern IapStatus IapPairingEnumerate(string userSid, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2), In, Out] Pairing[] pairings, ref int count);
        /// <summary>
        /// Deletes one stored pairing by its integer id.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapPairingDelete(int pairingId);
        /// <summary>
        /// Deletes every stored pairing of the given user.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapUserPairingsDelete(string userSid);
        /// <summary>
        /// The delegate is passed on its own, not in a table, and must stay referenced until
        /// IapPairingUnwatch; the out subscription is what gets unwatched.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapPairingWatch(OnPairingsChangedT onChanged, IntPtr context, out PairingSubscription subscription);
        [DllImport(DllName)] internal static extern IapStatus IapPairingUnwatch(IntPtr subscription);

        // Service instances.
        [DllImport(DllName)] internal static extern IapStatus IapServiceInstanceSave(IntPtr serviceInstance);
        /// <summary>
        /// Native code writes the value into the StringBuilder's buffer, and bufferLength passes
        /// that buffer's size by reference.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapServiceInstanceGetProperty(IntPtr serviceInstance, string ns, string name, StringBuilder value, ref int bufferLength);
        /// <summary>
        /// Properties are addressed by namespace and name and hold string values.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapServiceInstanceSetProperty(IntPtr serviceInstance, string ns, string name, string value);
        [DllImport(DllName)] internal static extern IapStatus IapServiceInstanceDeleteProperty(IntPtr serviceInstance, string ns, string name);
        /// <summary>
        /// The events struct is passed by reference; its delegates must outlive the subscription.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapServiceInstanceSubscribe(IntPtr serviceInstance, ref PropertyEvents events, IntPtr context, out ServiceInstanceSubscription subscription);
        /// <summary>
        /// Takes the instance and the subscription as raw pointers, not typed handles.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapServiceInstanceUnsubscribe(IntPtr serviceInstance, IntPtr subscription);

        // The browser UI and its searches.
        [DllImport(DllName)] internal static extern IapStatus IapBrowserUIDestroy(IntPtr browserUI);
        /// <summary>
        /// Browser UI calls take the typed BrowserUIHandle; only destroy takes a raw pointer.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapBrowserUISubscribe(BrowserUIHandle browserUI, ref BrowserUIEvents events, IntPtr context, out BrowserUISubscription subscription);
        [DllImport(DllName)] internal static extern IapStatus IapBrowserUIUnsubscribe(BrowserUIHandle browserUI, IntPtr subscription);
        /// <summary>
        /// Each search covers one application protocol and comes back as a BrowserUISearch, which
        /// IapBrowserUIRemoveSearch removes.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapBrowserUIAddSearch(BrowserUIHandle browserUI, string applicationProtocol, out BrowserUISearch search);
        [DllImport(DllName)] internal static extern IapStatus IapBrowserUIRemoveSearch(BrowserUIHandle browserUI, IntPtr search);

        // Resolvers and data streams.
        [DllImport(DllName)] internal static extern IapStatus IapResolverDestroy(IntPtr resolver);
        [DllImport(DllName)] internal static extern IapStatus IapDataStreamDestroy(IntPtr dataStream);

        // The server authorization UI.
        [DllImport(DllName)] internal static extern IapStatus IapServerAuthUIInitialize(IntPtr parentWindow, ref AuthorizationCommands commands, bool startListening, AuthUICloseNotifyT closeNotify, IntPtr contextCloseNotify);
        /// <summary>
        /// Counterpart to IapServerAuthUIInitialize; it takes no handle.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapServerAuthUIUninitialize();
        /// <summary>
        /// The caller's array is filled in place, and count carries its length.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapServerAuthUIGetSupportedPairingMethods([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), In, Out] PairingMethod[] methods, ref int count);

        // Listeners.
        [DllImport(DllName)] internal static extern IapStatus IapListenerDestroy(IntPtr listener);
        /// <summary>
        /// Follows the same subscribe pattern as the other object types.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapListenerSubscribe(ListenerHandle listener, ref ListenerEvents events, IntPtr context, out ListenerSubscription subscription);
        [DllImport(DllName)] internal static extern IapStatus IapListenerUnsubscribe(ListenerHandle listener, IntPtr subscription);

        // Browsers.
        [DllImport(DllName)] internal static extern IapStatus IapBrowserDestroy(IntPtr browser);
        [DllImport(DllName)] internal static extern IapStatus IapBrowserSubscribe(BrowserHandle browser, ref BrowserEvents events, IntPtr context, out BrowserSubscription subscription);
        [DllImport(DllName)] internal static extern IapStatus IapBrowserUnsubscribe(BrowserHandle browser, IntPtr subscription);
        /// <summary>
        /// Removes a browse request given as a raw pointer.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapBrowserRemoveServiceType(BrowserHandle browser, IntPtr request);

        // Advertisers.
        [DllImport(DllName)] internal static extern IapStatus IapAdvertiserDestroy(IntPtr advertiser);
        [DllImport(DllName)] internal static extern IapStatus IapAdvertiserSubscribe(AdvertiserHandle advertiser, ref AdvertiserEvents events, IntPtr context, out AdvertiserSubscription subscription);
        [DllImport(DllName)] internal static extern IapStatus IapAdvertiserUnsubscribe(AdvertiserHandle advertiser, IntPtr subscription);
        /// <summary>
        /// Advertises a service on a port under an instance name and protocol; the Guid marshals by
        /// value as a 16-byte struct, and the returned request is what IapAdvertiserRemoveRequest
        /// removes.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapAdvertiserAddRequest(AdvertiserHandle advertiser, string applicationProtocol, int port, string instanceName, Guid serviceIdentifier, out AdvertiserRequest request);
        [DllImport(DllName)] internal static extern IapStatus IapAdvertiserRemoveRequest(AdvertiserHandle advertiser, IntPtr request);

        // Connections.
        [DllImport(DllName)] internal static extern IapStatus IapConnectionDestroy(IntPtr connection);
        /// <summary>
        /// Connection events subscribe through the typed ConnectionHandle.
        /// </summary>
        [DllImport(DllName)] internal static extern IapStatus IapConnectionSubscribe(ConnectionHandle connection, ref ConnectionEvents events, IntPtr context, out ConnectionSubscription subscription);
        [DllImport(DllName)] internal static extern IapStatus IapConnectionUnsubscribe(ConnectionHandle connection, IntPtr subscription);
    }
}
