using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Intel
{
    /// <summary>
    /// The main class of the library which is used to recod analytics
    /// </summary>
    /// <remarks>
    /// The telemetry class provides static methods only.  It wraps a the native
    /// inteterop layer.
    /// </remarks>
    public class Telemetry
    {
        /// <summary>
        /// Callers can pass this string as Config.Options so every application asks the native
        /// engine for system consent with the same text.
        /// </summary>
        public static string UseSystemConsent = "{\"sys_consent\": true }";  // make this part of API here, so all callers use consistent API

        // constructors and destructors
        #region Constructors and Destructors

        /// <summary>
        /// Static constructor is used to make the correct PInvoked calls
        /// </summary>
        static Telemetry()
        {
            Log.Trace("Initializing analytics PInvoke layer in the static ctor");
            Log.Trace(string.Format("Assembly: {0}", Assembly.GetExecutingAssembly().GetName().ToString()));
            Log.Trace(string.Format("Location: {0}", Assembly.GetExecutingAssembly().Location));
            // One shared zero-length array stands for "no segments", so calls without segments
            // pass a count of 0 and allocate nothing.
            empty = new string[] { };

            // IntPtr.Size is 8 only in a 64-bit process, so this picks the native library that
            // matches the process bitness; loading the other one would fail with a bad image
            // format.
            if (IntPtr.Size == 8)
            {
                Log.Trace("PInvoke: Choosing 64 bit");
                // Every native entry point is bound once here, so after the static constructor
                // each Native field is non-null and the public methods call it without checks.
                NativeHasSystemConsentFeature = NativeMethods64.HasSystemConsentFeature;
                NativeGetApiVersion = NativeMethods64.GetApiVersion;
                NativeInitializeEx = NativeMethods64.InitializeEx;
                NativeDeinitialize = NativeMethods64.Deinitialize;
                NativeBeginSessionEx = NativeMethods64.BeginSessionEx;
                NativeEndSession = NativeMethods64.EndSession;
                NativeRecordEventEx = NativeMethods64.RecordEventEx;
                NativeAttach = NativeMethods64.Attach;
                NativeFlush = NativeMethods64.Flush;
            }
            else
            {
                Log.Trace("PInvoke: Choosing 32 bit");
                NativeHasSystemConsentFeature = NativeMethods32.HasSystemConsentFeature;
                NativeGetApiVersion = NativeMethods32.GetApiVersion;
                NativeInitializeEx = NativeMethods32.InitializeEx;
                NativeDeinitialize = NativeMethods32.Deinitialize;
                NativeBeginSessionEx = NativeMethods32.BeginSessionEx;
                NativeEndSession = NativeMethods32.EndSession;
                NativeRecordEventEx = NativeMethods32.RecordEventEx;
                NativeAttach = NativeMethods32.Attach;
                NativeFlush = NativeMethods32.Flush;
            }
        }

        #endregion

        #region Public API

        public static bool HasSystemConsentFeature()
        {
            uint result = 0;
            NativeHasSystemConsentFeature(ref result);
            // Any non-zero value the native call writes counts as true; a call that leaves it
            // untouched reads as false because result starts at 0.
            return (result == 0) ? false : true;
        }

        /// <summary>
        /// Initialize or reinitalize the analytics subsystem.
        /// </summary>
        /// <param name="cfg">
        /// The application name, version, telemetry id, options, optional store folder and segments
        /// passed to the native analytics engine.
        /// </param>
        /// <returns>
        /// The result code of the native call.
        /// </returns>
        public static int Initialize(Config cfg)
        {
                // Allocate the two arrays of strings and copy across isntead
            string[] keys = cfg.Segments == null ? empty : cfg.Segments.Select(pairs => pairs.Key).ToArray();
            // Keys and values are taken from the same sequence in the same order, so index i of
            // both arrays forms one pair. A lazy sequence is enumerated twice and has to yield the
            // same pairs both times.
            string[] values = cfg.Segments == null ? empty : cfg.Segments.Select(pairs => pairs.Value).ToArray();
            // The native call fills SdkHandle_, which every later call passes back. Calling this
            // again overwrites the stored handle.
            return NativeInitializeEx(ref SdkHandle_, cfg.AppName, cfg.AppVersion, cfg.TelemetryId,
                                      cfg.Options, cfg.StoreFolder, keys, values, (uint)keys.Length);
        }


        /// <summary>
        /// Deinitializes the analytics object, and releases its resources
        /// </summary>
        public static int Deinitialize()
        {
            // SdkHandle_ is not reset here, so later calls still pass the old value to the native
            // library.
            return NativeDeinitialize(SdkHandle_);
        }

        #region BeginSession()

        public static int BeginSession(ref IntPtr handle)
        {
            // A null name and zero segments map onto the single native BeginSessionEx entry point.
            return NativeBeginSessionEx(SdkHandle_, ref handle, null, empty, empty, 0);
        }

        public static int BeginSession(ref IntPtr handle, string name)
        {
            return NativeBeginSessionEx(SdkHandle_, ref handle, name, empty, empty, 0);
        }

        public static int BeginSession(ref IntPtr handle, string name, IEnumerable<KeyValuePair<string, string>> segments)
        {
                // Allocate the two arrays of strings and copy across instead
            string[] keys = segments == null ? empty : segments.Select(pairs => pairs.Key).ToArray();
            string[] values = segments == null ? empty : segments.Select(pairs => pairs.Value).ToArray();
            // The count comes from keys; values has the same length because it is built from the
            // same sequence.
            return NativeBeginSessionEx(SdkHandle_, ref handle, name, keys, values, (uint)keys.Length);
        }

        public static int BeginSession(ref IntPtr handle, IEnumerable<KeyValuePair<string, string>> segments)
        {
                // Allocate the two arrays of strings and copy across instead
            string[] keys = segments == null ? empty : segments.Select(pairs => pairs.Key).ToArray();
            string[] values = segments == null ? empty : segments.Select(pairs => pairs.Value).ToArray();
            return NativeBeginSessionEx(SdkHandle_, ref handle, null, keys, values, (uint)keys.Length);
        }

        #endregion

        #region EndSession()

        public static int EndSession(IntPtr handle)
        {
            // The handle must be the one BeginSession wrote through its ref argument.
            return NativeEndSession(SdkHandle_, handle);
        }

        #endregion

        #region RecordEvent()

        public static int RecordEvent(IntPtr handle, string name)
        {
            // With no count given, the event is recorded as one occurrence with a sum of 0.
            return NativeRecordEventEx(SdkHandle_, handle, name, 1, 0, empty, empty, 0);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count)
        {
            return NativeRecordEventEx(SdkHandle_, handle, name, count, 0, empty, empty, 0);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count, double sum)
        {
            return NativeRecordEventEx(SdkHandle_, handle, name, count, sum, empty, empty, 0);
        }

        public static int RecordEvent(IntPtr handle, string name, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _RecordEvent(handle, name, 1, 0, segments);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _RecordEvent(handle, name, count, 0, segments);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count, double sum, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _RecordEvent(handle, name, count, sum, segments);
        }

        /// <summary>
        /// Common path for the overloads that carry segments; a null segment sequence is sent as
        /// zero segments.
        /// </summary>
        private static int _RecordEvent(IntPtr handle, string name, uint count, double sum, IEnumerable<KeyValuePair<string, string>> segments)
        {
                // Allocate the two arrays of strings and copy across instead
            string[] keys = segments == null ? empty : segments.Select(pairs => pairs.Key).ToArray();
            string[] values = segments == null ? empty : segments.Select(pairs => pairs.Value).ToArray();
            return NativeRecordEventEx(SdkHandle_, handle, name, count, sum, keys, values, (uint)keys.Length);
        }

        #endregion

        #region Attach()

        public static int Attach(IntPtr handle, string name, byte[] payload)
        {
            return Attach(handle, name, payload, null);
        }

        public static int Attach(IntPtr handle, string name, byte[] payload, ref Guid guid)
        {
            return Attach(handle, name, payload, null, ref guid);
        }

        public static int Attach(IntPtr handle, string name, byte[] payload, IEnumerable<KeyValuePair<string, string>> segments)
        {
            // Guid.Empty is passed in and the native call may write to it, but the result is
            // thrown away in this overload.
            var g = Guid.Empty;
            return Attach(handle, name, payload, segments, ref g);
        }

        public static int Attach(IntPtr handle, string name, byte[] payload, IEnumerable<KeyValuePair<string, string>> segments, ref Guid guid)
        {
                // Allocate the two arrays of strings and copy across instead
            string[] keys = segments == null ? empty : segments.Select(pairs => pairs.Key).ToArray();
            string[] values = segments == null ? empty : segments.Select(pairs => pairs.Value).ToArray();
            // A null payload is sent with length 0, so the native side is told there are no bytes.
            return NativeAttach(SdkHandle_, handle, name, payload, (uint)(payload == null ? 0 : payload.Length), keys, values, (uint)keys.Length, ref guid);
        }

        #endregion

        /// <summary>
        /// Flush the analytics engnine
        /// </summary>
        /// <returns>
        /// The result code of the native call.</returns>
        public static int Flush()
        {
            return NativeFlush(SdkHandle_);
        }

        /// <summary>
        /// Plain field bag for Initialize; only Segments may be null, which is sent as zero
        /// segments.
        /// </summary>
        public class Config
        {
            public string AppName;
            public string AppVersion;
            public string TelemetryId;
            public string Options;
            public string StoreFolder;
            public IEnumerable<KeyValuePair<string, string>> Segments;
        }

        #endregion

        #region Internal State
        // internal state

        // save the handle because we never know when it is destructed in native
        private static IntPtr SdkHandle_ = IntPtr.Zero;

        // these dependencies are required to be stored as delegates to prevent the CLR GC 
        // from releasing the delegate instance after alocating this DLLI info in the CLR code that
        // retrieves it so this object may possibly be gone.  
        private static _NativeHasSystemConsentFeature NativeHasSystemConsentFeature = null;
        /// <summary>
        /// GetApiVersion is bound in the static constructor but no public method here calls it.
        /// </summary>
        private static _NativeGetApiVersion NativeGetApiVersion = null;
        private static _NativeInitializeEx NativeInitializeEx = null;
        private static _NativeDeinitialize NativeDeinitialize = null;
        private static _NativeBeginSessionEx NativeBeginSessionEx = null;
        private static _NativeEndSession NativeEndSession = null;
        private static _NativeRecordEventEx NativeRecordEventEx = null;
        private static _NativeAttach NativeAttach = null;
        private static _NativeFlush NativeFlush = null;

        #endregion

        #region Declare

        /// <summary>
        /// The delegate signatures must match the NativeMethods32 and NativeMethods64 declarations
        /// exactly, or the method group assignments in the static constructor will not compile.
        /// </summary>
        private delegate int _NativeRecordEventEx(IntPtr sh, IntPtr h, string n, uint c, double s, string[] k, string[] v, uint segs);
        private delegate int _NativeEndSession(IntPtr sh, IntPtr h);
        private delegate int _NativeBeginSessionEx(IntPtr sh, ref IntPtr h, string n, string[] k, string[] v, uint segs);
        private delegate int _NativeDeinitialize(IntPtr sh);
        private delegate int _NativeFlush(IntPtr sh);
        private delegate int _NativeHasSystemConsentFeature(ref uint has_feature);
        private delegate int _NativeGetApiVersion(ref uint major, ref uint minor);
        private delegate int _NativeInitializeEx(ref IntPtr sh, string appname, string appver, string tid, string options, string storefolder, string[] keys, string[] values, uint segs);
        private delegate int _NativeAttach(IntPtr sh, IntPtr h, string n, byte [] p, uint pl, string[] k, string[] v, uint segs, ref Guid g);

        #endregion Declare

        #region Member Variables

        private static string[] empty;

        #endregion
    }

}
