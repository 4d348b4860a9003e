/*
 * Declares the managed signatures of the SDK's native callbacks and the sequential structs that
 * group them by object type. Each struct is passed by reference to the matching subscribe call in
 * NativeMethods. The marshaler turns each delegate field into a function pointer, so field order
 * is what the native side reads. The delegate instances must stay reachable from managed code for
 * as long as native code may call them, because only their pointers cross over.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Runtime.InteropServices;

    // The callbacks native code makes; each gets back the context passed when subscribing.
    public delegate void OnPropertyChangedT(string ns, string name, string newValue, string oldValue, IntPtr context);

    /// <summary>
    /// Listener callbacks pass the listener handle first and a status; the client events add the
    /// connection handle.
    /// </summary>
    public delegate void OnStartedT(IntPtr listener, IapStatus status, IntPtr context);
    public delegate void OnStoppedT(IntPtr listener, IapStatus status, IntPtr context);
    public delegate void OnClientAddedT(IntPtr listener, IntPtr connection, IapStatus status, IntPtr context);
    public delegate void OnClientDroppedT(IntPtr listener, IntPtr connection, IapStatus status, IntPtr context);
    public delegate void OnListenerProgressT(IntPtr listener, IapStatus status, ListenerState state, IntPtr context);
    /// <summary>
    /// Errors carry a separate int code beside the status.
    /// </summary>
    public delegate void OnListenerErrorT(IntPtr listener, IapStatus status, int error, IntPtr context);

    /// <summary>
    /// Carries no status, unlike the other connection callbacks.
    /// </summary>
    public delegate void OnAuthorizationRequiredT(IntPtr connection, IntPtr context);
    public delegate void OnConnectionCompleteT(IntPtr connection, IapStatus status, IntPtr context);
    public delegate void OnConnectionProgressT(IntPtr connection, IapStatus status, IntPtr context);
    public delegate void OnConnectionErrorT(IntPtr connection, IapStatus status, int error, IntPtr context);

    /// <summary>
    /// Browser callbacks pass the browser handle; the service events also pass the affected service
    /// instance handle.
    /// </summary>
    public delegate void OnBrowseErrorT(IntPtr browser, IapStatus status, IntPtr context);
    public delegate void OnServiceAddedT(IntPtr browser, IntPtr serviceInstance, IntPtr context);
    public delegate void OnServiceRemovedT(IntPtr browser, IntPtr serviceInstance, IntPtr context);
    public delegate void OnServiceUpdatedT(IntPtr browser, IntPtr serviceInstance, IntPtr context);

    /// <summary>
    /// Success and failure share one signature, so the instance name, protocol and domain identify
    /// which advertisement is meant.
    /// </summary>
    public delegate void OnAdvertisedT(IapStatus status, string instanceName, string applicationProtocol, Domains domain, IntPtr context);
    public delegate void OnAdvertiseErrorT(IapStatus status, string instanceName, string applicationProtocol, Domains domain, IntPtr context);

    public delegate void OnBrowseUIErrorT(IapStatus status, IntPtr context);
    /// <summary>
    /// Cancellation carries only the context.
    /// </summary>
    public delegate void OnBrowseUICanceledT(IntPtr context);
    public delegate void OnBrowseUIServiceSelectedT(IapStatus status, IntPtr serviceInstance, IntPtr context);

    /// <summary>
    /// Belongs to no events struct; IapServerAuthUIInitialize takes it directly, with its own
    /// context.
    /// </summary>
    public delegate void AuthUICloseNotifyT(IntPtr context);

    /// <summary>
    /// Called when the stored pairings change, by this process or another.
    /// </summary>
    public delegate void OnPairingsChangedT(IntPtr context);

    // The callback tables handed to the native subscribe calls, in the order the code fills them.
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyEvents
    {
        /// <summary>
        /// The table for IapServiceInstanceSubscribe.
        /// </summary>
        public OnPropertyChangedT OnPropertyChanged;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ListenerEvents
    {
        /// <summary>
        /// The table for IapListenerSubscribe; reordering these fields would route native calls to
        /// the wrong delegate.
        /// </summary>
        public OnStartedT OnStarted;
        public OnStoppedT OnStopped;
        public OnClientAddedT OnClientAdded;
        public OnClientDroppedT OnClientDropped;
        public OnListenerProgressT OnProgress;
        public OnListenerErrorT OnError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ConnectionEvents
    {
        /// <summary>
        /// The table for IapConnectionSubscribe.
        /// </summary>
        public OnAuthorizationRequiredT OnAuthorizationRequired;
        public OnConnectionCompleteT OnConnected;
        public OnConnectionProgressT OnProgress;
        public OnConnectionErrorT OnError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BrowserEvents
    {
        /// <summary>
        /// The table for IapBrowserSubscribe, with the error callback first.
        /// </summary>
        public OnBrowseErrorT OnError;
        public OnServiceAddedT OnServiceAdded;
        public OnServiceRemovedT OnServiceRemoved;
        public OnServiceUpdatedT OnServiceUpdated;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AdvertiserEvents
    {
        /// <summary>
        /// The table for IapAdvertiserSubscribe.
        /// </summary>
        public OnAdvertisedT OnAdvertised;
        public OnAdvertiseErrorT OnError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BrowserUIEvents
    {
        /// <summary>
        /// The table for IapBrowserUISubscribe.
        /// </summary>
        public OnBrowseUIErrorT OnError;
        public OnBrowseUICanceledT OnCanceled;
        public OnBrowseUIServiceSelectedT OnServiceSelected;
    }

    /// <summary>
    /// The commands the server authorization UI offers, called back with the connection they act on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AuthorizationCommands
    {
        /// <summary>
        /// Public so that callers can fill it; IapServerAuthUIInitialize receives it by reference.
        /// </summary>
        public DenyT Deny;
        public GetPairingMethodsT GetPairingMethods;
    }

    /// <summary>
    /// How a client and a server pair; the SDK's authorization UI lists the ones it supports.
    /// </summary>
    public enum PairingMethod
    {
        /// <summary>
        /// Values are ints, None 0 and Pin 1, and IapServerAuthUIGetSupportedPairingMethods fills
        /// its array with them.
        /// </summary>
        None = 0,
        Pin
    }
}
