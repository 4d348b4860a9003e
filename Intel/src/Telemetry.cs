/*
 * Wraps a native telemetry library behind static C# methods. The static constructor binds a table
 * of delegate fields to one source: functions fetched through the dynamic loader, or else the 64-
 * or 32-bit P/Invoke classes chosen by pointer size. Every public method then forwards to one of
 * those delegates and returns the native int status unchanged. Initialize stores the native SDK
 * handle in a shared static field that the session, event, attachment, flush, deinitialize and
 * metadata calls pass first, so it has to run before them. Key/value segment sequences are
 * flattened into parallel key and value arrays plus a count before each native call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Intel
{
    public class Telemetry
    {
        /// <summary>
        /// A fixed JSON options string whose only member, sys_consent, is true; nothing in this
        /// class reads it, so it reaches native code only when a caller passes it as an options
        /// argument.
        /// </summary>
        public static readonly string UseSystemConsent = "{\"sys_consent\": true }";
        /// <summary>
        /// Settings handed once to Initialize. Every string goes to the native side as it is, null
        /// included; a null Segments sends zero segments.
        /// </summary>
        public class Config {
            public string AppName;
            public string AppVersion;
            public string TelemetryId;
            public string Options;
            public string StoreFolder;
            public IEnumerable<KeyValuePair<string, string>> Segments;
        }

        /// <summary>
        /// Each delegate below matches one native export: cdecl calling convention, with strings
        /// and string arrays marshalled as UTF-16 because of CharSet.Unicode. Where present, sh is
        /// the SDK handle from Initialize, h an event or session handle, k and v parallel segment
        /// key and value arrays, and segs their shared length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeAttach(IntPtr sh, IntPtr h, string n, byte[] p, uint pl, string[] k, string[] v, uint segs, ref Guid g);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeAttachFile(IntPtr sh, IntPtr h, string n, string f, string options, string[] k, string[] v, uint segs, ref Guid g);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeBeginSessionEx(IntPtr sh, ref IntPtr h, string n, string[] k, string[] v, uint segs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeDeinitialize(IntPtr sh);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeDestroyEvent(IntPtr sh, IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeEndSession(IntPtr sh, IntPtr h);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeFlush(IntPtr sh);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeGenerateEventEx(IntPtr sh, ref IntPtr h, string n, uint c, double s, ulong ts, string[] k, string[] v, uint segs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeGetApiVersion(ref uint major, ref uint minor);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeGetMetadata(IntPtr sh, [Out] char[] metadata, ref uint chars);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeHasSystemConsentFeature(ref uint has_feature);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeInitializeEx(ref IntPtr sh, string appname, string appver, string tid, string options, string storefolder, string[] keys, string[] values, uint segs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeRecordEventEx(IntPtr sh, IntPtr h, string n, uint c, double s, string[] k, string[] v, uint segs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeRecordSessionEx(IntPtr sh, string n, ulong ts, uint d, IntPtr[] e, uint evts, string[] k, string[] v, uint segs);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int _NativeUpload(string tid, string options);

        /// <summary>
        /// Native SDK handle written by Initialize through ref. It is IntPtr.Zero until then, and
        /// Deinitialize passes it by value, so the field keeps its last value afterwards.
        /// </summary>
        private static IntPtr SdkHandle_ = IntPtr.Zero;
        /// <summary>
        /// Delegate table filled by the static constructor; all fifteen fields come from the same
        /// branch (dynamic loader, 64-bit or 32-bit), never a mix.
        /// </summary>
        private static _NativeHasSystemConsentFeature NativeHasSystemConsentFeature = null;
        private static _NativeGetApiVersion NativeGetApiVersion = null;
        private static _NativeInitializeEx NativeInitializeEx = null;
        private static _NativeDeinitialize NativeDeinitialize = null;
        private static _NativeBeginSessionEx NativeBeginSessionEx = null;
        private static _NativeEndSession NativeEndSession = null;
        private static _NativeRecordEventEx NativeRecordEventEx = null;
        private static _NativeAttach NativeAttach = null;
        private static _NativeFlush NativeFlush = null;
        private static _NativeAttachFile NativeAttachFile = null;
        private static _NativeGetMetadata NativeGetMetadata = null;
        private static _NativeUpload NativeUpload = null;
        private static _NativeGenerateEventEx NativeGenerateEventEx = null;
        private static _NativeDestroyEvent NativeDestroyEvent = null;
        private static _NativeRecordSessionEx NativeRecordSessionEx = null;

        /// <summary>
        /// Shared zero-length array sent with a count of 0 wherever no segments are given, so the
        /// key and value arguments are never null on the managed side.
        /// </summary>
        private static string[] empty = new string[0];

        /// <summary>
        /// Runs once, before the first use of any Telemetry member. The dynamic loader takes
        /// priority whenever it reports IsGood; otherwise the process bitness picks the statically
        /// bound class. Each branch assigns all fifteen delegates and returns.
        /// </summary>
        static Telemetry()
        {
            Log.Trace("Initializing analytics PInvoke layer in the static ctor");
            // Logs which assembly and file location are running, which helps when tracing which
            // native binary ends up bound.
            Log.Trace(string.Format("Assembly: {0}", Assembly.GetExecutingAssembly().GetName().ToString()));
            Log.Trace(string.Format("Location: {0}", Assembly.GetExecutingAssembly().Location));

            if (NativeMethodsDynamicLoader.Instance.IsGood)
            {
                Log.Trace("PInvoke: Using remote native dll");
                NativeHasSystemConsentFeature = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeHasSystemConsentFeature>("HasSystemConsentFeature");
                NativeGetApiVersion = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeGetApiVersion>("GetApiVersion");
                NativeInitializeEx = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeInitializeEx>("InitializeEx");
                NativeDeinitialize = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeDeinitialize>("Deinitialize");
                NativeBeginSessionEx = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeBeginSessionEx>("BeginSessionEx");
                NativeEndSession = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeEndSession>("EndSession");
                NativeRecordEventEx = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeRecordEventEx>("RecordEventEx");
                NativeAttach = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeAttach>("Attach");
                NativeFlush = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeFlush>("Flush");
                NativeAttachFile = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeAttachFile>("AttachFile");
                NativeGetMetadata = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeGetMetadata>("GetMetadata");
                NativeUpload = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeUpload>("Upload");
                NativeGenerateEventEx = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeGenerateEventEx>("GenerateEventEx");
                NativeDestroyEvent = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeDestroyEvent>("DestroyEvent");
                NativeRecordSessionEx = NativeMethodsDynamicLoader.Instance.LoadFunction<_NativeRecordSessionEx>("RecordSessionEx");
                return;
            }
            else
            {
                Log.Trace("PInvoke: Using local native dll");
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the entry points
                // matching the process bitness are used.
                if (IntPtr.Size == 8)
                {
                    Log.Trace("PInvoke: Choosing 64 bit");
                    NativeHasSystemConsentFeature = NativeMethods64.HasSystemConsentFeature;
                    NativeGetApiVersion = NativeMethods64.GetApiVersion;
                    NativeInitializeEx = NativeMethods64.InitializeEx;
                    NativeDeinitialize = NativeMethods64.Deinitialize;
                    NativeBeginSessionEx = NativeMethods64.BeginSessionEx;
                    NativeEndSession = NativeMethods64.EndSession;
                    NativeRecordEventEx = NativeMethods64.RecordEventEx;
                    NativeAttach = NativeMethods64.Attach;
                    NativeFlush = NativeMethods64.Flush;
                    NativeAttachFile = NativeMethods64.AttachFile;
                    NativeGetMetadata = NativeMethods64.GetMetadata;
                    NativeUpload = NativeMethods64.Upload;
                    NativeGenerateEventEx = NativeMethods64.GenerateEventEx;
                    NativeDestroyEvent = NativeMethods64.DestroyEvent;
                    NativeRecordSessionEx = NativeMethods64.RecordSessionEx;
                    return;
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
                    NativeAttachFile = NativeMethods32.AttachFile;
                    NativeGetMetadata = NativeMethods32.GetMetadata;
                    NativeUpload = NativeMethods32.Upload;
                    NativeGenerateEventEx = NativeMethods32.GenerateEventEx;
                    NativeDestroyEvent = NativeMethods32.DestroyEvent;
                    NativeRecordSessionEx = NativeMethods32.RecordSessionEx;
                    return;
                }
            }
        }

        public static bool HasSystemConsentFeature()
        {
            // val starts at 0, so if the native call leaves it untouched the result is false. The
            // native status is discarded, and any nonzero val counts as true.
            uint val = 0;
            NativeHasSystemConsentFeature(ref val);
            return val != 0UL;
        }

        /// <summary>
        /// Needs no SDK handle, so it can be called before Initialize.
        /// </summary>
        public static int GetApiVersion(ref uint major, ref uint minor)
        {
            return NativeGetApiVersion(ref major, ref minor);
        }

        public static int Initialize(Config cfg)
        {
            // Keys and values come from two separate passes over Segments, so the sequence must
            // yield the same pairs in the same order both times to keep keys[i] paired with
            // values[i]. Example: {("os","win"),("lang","en")} gives keys ["os","lang"], values
            // ["win","en"] and a count of 2.
            string[] keys = (cfg.Segments == null ? empty : (cfg.Segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (cfg.Segments == null ? empty : (cfg.Segments.Select(pairs => pairs.Value)).ToArray());
            // SdkHandle_ is passed by ref so the native side writes the new SDK handle straight
            // into the shared field that later calls read.
            return NativeInitializeEx(ref SdkHandle_, cfg.AppName, cfg.AppVersion, cfg.TelemetryId, cfg.Options, cfg.StoreFolder, keys, values, (uint)keys.Length);
        }

        public static int Deinitialize()
        {
            return NativeDeinitialize(SdkHandle_);
        }

        /// <summary>
        /// The native call writes a session handle into handle through ref. The four overloads
        /// differ only in sending a null name and/or the empty segment arrays.
        /// </summary>
        public static int BeginSession(ref IntPtr handle)
        {
            return NativeBeginSessionEx(SdkHandle_, ref handle, null, empty, empty, 0);
        }

        public static int BeginSession(ref IntPtr handle, string name)
        {
            return NativeBeginSessionEx(SdkHandle_, ref handle, name, empty, empty, 0);
        }

        public static int BeginSession(ref IntPtr handle, string name, IEnumerable<KeyValuePair<string, string>> segments)
        {
            // Same two-pass flattening as Initialize; a null segments sequence sends the shared
            // empty arrays with count 0.
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            return NativeBeginSessionEx(SdkHandle_, ref handle, name, keys, values, (uint)keys.Length);
        }

        public static int BeginSession(ref IntPtr handle, IEnumerable<KeyValuePair<string, string>> segments)
        {
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            return NativeBeginSessionEx(SdkHandle_, ref handle, null, keys, values, (uint)keys.Length);
        }

        /// <summary>
        /// Hands the session handle back to native code together with the SDK handle; nothing is
        /// cleared on the managed side.
        /// </summary>
        public static int EndSession(IntPtr handle)
        {
            return NativeEndSession(SdkHandle_, handle);
        }

        /// <summary>
        /// Overloads fill in what is omitted: count 1, sum 0.0, no segments. Example:
        /// RecordEvent(h, "click") sends count 1, sum 0.0 and segs 0.
        /// </summary>
        public static int RecordEvent(IntPtr handle, string name)
        {
            return NativeRecordEventEx(SdkHandle_, handle, name, 1, 0.0, empty, empty, 0);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count)
        {
            return NativeRecordEventEx(SdkHandle_, handle, name, count, 0.0, empty, empty, 0);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count, double sum)
        {
            return NativeRecordEventEx(SdkHandle_, handle, name, count, sum, empty, empty, 0);
        }

        /// <summary>
        /// The segment-taking overloads route through _RecordEvent, so the key/value flattening for
        /// events lives in one place.
        /// </summary>
        public static int RecordEvent(IntPtr handle, string name, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _RecordEvent(handle, name, 1, 0.0, segments);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _RecordEvent(handle, name, count, 0.0, segments);
        }

        public static int RecordEvent(IntPtr handle, string name, uint count, double sum, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _RecordEvent(handle, name, count, sum, segments);
        }

        /// <summary>
        /// Flattens segments the same way as Initialize, then forwards with the caller's count and
        /// sum.
        /// </summary>
        private static int _RecordEvent(IntPtr handle, string name, uint count, double sum, IEnumerable<KeyValuePair<string, string>> segments)
        {
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            return NativeRecordEventEx(SdkHandle_, handle, name, count, sum, keys, values, (uint)keys.Length);
        }

        /// <summary>
        /// The Attach overloads all end at the five-argument version. A null literal selects the
        /// segments overload. When the caller gives no Guid, a local one set to Guid.Empty is used,
        /// so whatever the native side writes back into it is discarded.
        /// </summary>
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
            Guid guid = Guid.Empty;
            return Attach(handle, name, payload, segments, ref guid);
        }

        public static int Attach(IntPtr handle, string name, byte[] payload, IEnumerable<KeyValuePair<string, string>> segments, ref Guid guid)
        {
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            // The payload length is sent separately as a uint, with 0 for a null payload. guid
            // goes by ref, so the native call can write a value back into the caller's Guid.
            return NativeAttach(SdkHandle_, handle, name, payload, (uint)(payload == null ? 0 : payload.Length), keys, values, (uint)keys.Length, ref guid);
        }

        public static int Flush()
        {
            // Takes only the SDK handle; what gets flushed is decided by native code.
            return NativeFlush(SdkHandle_);
        }

        /// <summary>
        /// Mirrors the Attach chain, but passes a file path and an options string instead of bytes;
        /// the managed side never opens the file.
        /// </summary>
        public static int AttachFile(IntPtr handle, string name, string filepath, string options)
        {
            return AttachFile(handle, name, filepath, options, null);
        }

        public static int AttachFile(IntPtr handle, string name, string filepath, string options, ref Guid guid)
        {
            return AttachFile(handle, name, filepath, options, null, ref guid);
        }

        public static int AttachFile(IntPtr handle, string name, string filepath, string options, IEnumerable<KeyValuePair<string, string>> segments)
        {
            Guid guid = Guid.Empty;
            return AttachFile(handle, name, filepath, options, segments, ref guid);
        }

        /// <summary>
        /// Same flattening as Attach; guid is again by ref so the native side can write back into
        /// it.
        /// </summary>
        public static int AttachFile(IntPtr handle, string name, string filepath, string options, IEnumerable<KeyValuePair<string, string>> segments, ref Guid guid)
        {
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            return NativeAttachFile(SdkHandle_, handle, name, filepath, options, keys, values, (uint)keys.Length, ref guid);
        }

        /// <summary>
        /// Reads metadata with the usual two-call size query: first ask for the length, then fill a
        /// buffer of that size. Any failure yields an empty string rather than null.
        /// </summary>
        public static string Metadata
        {
            get
            {
                string s = string.Empty;
                uint chars = 0;
                // First call passes a null buffer with chars at 0 and ignores the status; only the
                // length it writes into chars is used.
                NativeGetMetadata(SdkHandle_, null, ref chars);
                // If the length query reports 0, the property returns string.Empty without a
                // second call.
                if (chars > 0)
                {
                    char[] buf = new char[chars];
                    if (NativeGetMetadata(SdkHandle_, buf, ref chars) == 0)
                    {
                        // The last counted character is dropped, treating chars as including a
                        // terminating null. Example: chars of 6 gives a five-character string from
                        // buf[0] to buf[4]. A nonzero status from this call leaves s empty.
                        s = new string(buf, 0, (int)chars - 1);
                    }
                }
                return s;
            }
        }

        /// <summary>
        /// Unlike the other forwarding calls, Upload passes no SDK handle, only a telemetry id and
        /// an options string.
        /// </summary>
        public static int Upload(string tid, string options)
        {
            return NativeUpload(tid, options);
        }

        /// <summary>
        /// Like RecordEvent, but with an explicit timestamp converted by SecondsSince1970, and
        /// handle passed by ref so the native call can write an event handle into it. Omitted
        /// values default to count 1, sum 0.0 and no segments.
        /// </summary>
        public static int GenerateEvent(ref IntPtr handle, string name, DateTime ts)
        {
            return NativeGenerateEventEx(SdkHandle_, ref handle, name, 1, 0.0, SecondsSince1970(ts), empty, empty, 0);
        }

        public static int GenerateEvent(ref IntPtr handle, string name, uint count, DateTime ts)
        {
            return NativeGenerateEventEx(SdkHandle_, ref handle, name, count, 0.0, SecondsSince1970(ts), empty, empty, 0);
        }

        public static int GenerateEvent(ref IntPtr handle, string name, uint count, double sum, DateTime ts)
        {
            return NativeGenerateEventEx(SdkHandle_, ref handle, name, count, sum, SecondsSince1970(ts), empty, empty, 0);
        }

        /// <summary>
        /// The segment-taking overloads route through _GenerateEvent, as RecordEvent does through
        /// _RecordEvent.
        /// </summary>
        public static int GenerateEvent(ref IntPtr handle, string name, DateTime ts, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _GenerateEvent(ref handle, name, 1, 0.0, ts, segments);
        }

        public static int GenerateEvent(ref IntPtr handle, string name, uint count, DateTime ts, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _GenerateEvent(ref handle, name, count, 0.0, ts, segments);
        }

        public static int GenerateEvent(ref IntPtr handle, string name, uint count, double sum, DateTime ts, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return _GenerateEvent(ref handle, name, count, sum, ts, segments);
        }

        /// <summary>
        /// Flattens segments as Initialize does and converts the timestamp before forwarding; a
        /// time before 1970 makes SecondsSince1970 throw before any native call happens.
        /// </summary>
        private static int _GenerateEvent(ref IntPtr handle, string name, uint count, double sum, DateTime ts, IEnumerable<KeyValuePair<string, string>> segments)
        {
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            return NativeGenerateEventEx(SdkHandle_, ref handle, name, count, sum, SecondsSince1970(ts), keys, values, (uint)keys.Length);
        }


        /// <summary>
        /// Passes the event handle with the SDK handle; the managed side keeps no record of which
        /// handles are live.
        /// </summary>
        public static int DestroyEvent(IntPtr handle)
        {
            return NativeDestroyEvent(SdkHandle_, handle);
        }

        /// <summary>
        /// The shorter overloads send a null name and/or null segments to the five-argument
        /// version, where null segments become the empty arrays.
        /// </summary>
        public static int RecordSession(DateTime start_timestamp, TimeSpan duration, IEnumerable<IntPtr> handles)
        {
            return RecordSession(null, start_timestamp, duration, handles, null);
        }

        public static int RecordSession(string name, DateTime start_timestamp, TimeSpan duration, IEnumerable<IntPtr> handles)
        {
            return RecordSession(name, start_timestamp, duration, handles, null);
        }

        public static int RecordSession(DateTime start_timestamp, TimeSpan duration, IEnumerable<IntPtr> handles, IEnumerable<KeyValuePair<string, string>> segments)
        {
            return RecordSession(null, start_timestamp, duration, handles, segments);
        }

        public static int RecordSession(string name, DateTime start_timestamp, TimeSpan duration, IEnumerable<IntPtr> handles, IEnumerable<KeyValuePair<string, string>> segments)
        {
            // A null handles sequence sends a null array with count 0 instead of the shared empty
            // array. Otherwise the handles are copied once into an array whose length becomes the
            // count, so the sequence is enumerated only once.
            IntPtr[] evts = null;
            if (handles != null)
            {
                evts = handles.ToArray();
            }
            string[] keys = (segments == null ? empty : (segments.Select(pairs => pairs.Key)).ToArray());
            string[] values = (segments == null ? empty : (segments.Select(pairs => pairs.Value)).ToArray());
            // Duration goes out in whole seconds: Convert.ToUInt32 rounds TotalSeconds to the
            // nearest integer, ties to even, and throws OverflowException below -0.5 s or from
            // 4294967295.5 s upward. Example: 90.5 s gives 90 and 91.5 s gives 92. The start time
            // goes through SecondsSince1970, so it has the same before-1970 limit.
            return NativeRecordSessionEx(SdkHandle_, name, SecondsSince1970(start_timestamp), Convert.ToUInt32(duration.TotalSeconds), evts, (uint)(evts == null ? 0 : evts.Length), keys, values, (uint)keys.Length);
        }

        private static ulong SecondsSince1970(DateTime ts)
        {
            // A local time is converted to UTC first; an unspecified time is treated as if it
            // were UTC. Convert.ToUInt64 rounds to the nearest second and throws
            // OverflowException for times before 1970, since the difference is negative. Example:
            // 1970-01-01 00:01:30.6 gives 91.
            DateTime utc = (ts.Kind == System.DateTimeKind.Local ? ts.ToUniversalTime() : ts);
            return Convert.ToUInt64((utc - (new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc))).TotalSeconds);
        }
    }
}
