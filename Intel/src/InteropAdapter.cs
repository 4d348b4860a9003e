/*
 * Declares P/Invoke entry points into a native analytics library in two parallel static classes,
 * one bound to the x86 copy of the DLL and one to the x64 copy, with matching names and
 * signatures. The native side works through opaque handles. InitializeEx writes an SDK handle
 * through its ref parameter, and most later calls take that handle first. BeginSessionEx and
 * GenerateEventEx write a second handle, which EndSession and DestroyEvent take back by value.
 * Metadata travels as parallel key and value string arrays whose length the marshaller reads from
 * a uint count, and every call reports its outcome as an int status instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
namespace Intel
{
	/// <summary>
	/// These PInvoke objects are calling into the native SDK dll
	/// </summary>
	/// <remarks>There is 1 to 1 relationship between these and their cresponding native calls.</remarks>
	/// 
	internal static class NativeMethods32
	{
        /// <summary>
        /// The path is relative to the DLL search location, so the x86 subfolder has to be deployed
        /// next to the application.
        /// </summary>
        internal const string IntelAnalyticsNativeDll = @"x86\intel-ias2.dll";

        /// <summary>
        /// Cdecl and Unicode must match how the native library exports these functions; a wrong
        /// calling convention corrupts the stack on x86.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int HasSystemConsentFeature(ref uint has_feature);

        /// <summary>
        /// Takes no SDK handle, so nothing in this signature requires InitializeEx to run first.
        /// Both uints are passed by reference and must be assigned before the call, because their
        /// starting values are marshalled in as well as read back.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
		internal static extern int GetApiVersion(ref uint major, ref uint minor);

        /// <summary>
        /// SizeParamIndex 8 counts from zero over all parameters, so it points at segs and tells
        /// the marshaller how many keys and values to copy.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
		internal static extern int InitializeEx(ref IntPtr sdk_handle, 
								[In][MarshalAs(UnmanagedType.LPWStr)] string AppName, 
								[In][MarshalAs(UnmanagedType.LPWStr)] string AppVersion, 
								[In][MarshalAs(UnmanagedType.LPWStr)] string TelemetryId, 
								[In][MarshalAs(UnmanagedType.LPWStr)] string Options, 
                                [In][MarshalAs(UnmanagedType.LPWStr)] string StoreFolder, 
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=8, ArraySubType=UnmanagedType.LPWStr)] string[] keys, 
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=8, ArraySubType=UnmanagedType.LPWStr)] string[] values, 
                                [In] uint segs);

        /// <summary>
        /// The SDK handle goes in by value, so the caller's IntPtr still holds the old value after
        /// this returns. Nothing here clears it, and it should not be passed to any other call
        /// afterwards.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
		internal static extern int Deinitialize(IntPtr sdk_handle);

		/// <summary>
		/// SizeParamIndex 5 points at segs; the two arrays must be at least segs long.
		/// </summary>
		[DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int BeginSessionEx(IntPtr sdk_handle, ref IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);

		/// <summary>
		/// Needs both the SDK handle and the session handle that BeginSessionEx wrote. Both go in
		/// by value, so the session variable is left unchanged and it is up to the caller to stop
		/// using it.
		/// </summary>
		[DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
		internal static extern int EndSession(IntPtr sdk_handle, IntPtr handle);

		/// <summary>
		/// SizeParamIndex 7 points at segs, which follows name, count and sum.
		/// </summary>
		[DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int RecordEventEx(IntPtr sdk_handle, IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name, uint count, double sum,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=7, ArraySubType = UnmanagedType.LPWStr)] string [] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=7, ArraySubType = UnmanagedType.LPWStr)] string [] values,
                                [In] uint segs);

		/// <summary>
		/// SizeParamIndex 4 ties the payload length to payloadLength, and 7 ties the segment arrays
		/// to segs; the guid is passed by reference so the native side can write it back.
		/// </summary>
		[DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int Attach(IntPtr sdk_handle, IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name,
                                [In][MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.U1, SizeParamIndex=4)] byte [] payload, 
                                uint payloadLength,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=7, ArraySubType=UnmanagedType.LPWStr)] string [] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex=7, ArraySubType=UnmanagedType.LPWStr)] string [] values,
                                uint segs, ref Guid guid);

		/// <summary>
		/// Takes only the SDK handle, so it works on the whole SDK instance rather than on one
		/// session. Like every call here, it reports failure only through the returned int, and
		/// SetLastError is off, so Marshal.GetLastWin32Error says nothing about it.
		/// </summary>
		[DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
		internal static extern int Flush(IntPtr sdk_handle);

        /// <summary>
        /// Counting from zero, sdk_handle 0, handle 1, name 2, filepath 3, options 4, keys 5,
        /// values 6 puts segs at 7, matching SizeParamIndex. Unlike Attach, the content is named by
        /// a path string instead of a byte buffer. The trailing guid is passed by reference, as in
        /// Attach.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int AttachFile(IntPtr sdk_handle, IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string filepath,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string options,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                uint segs, ref Guid guid);

        /// <summary>
        /// The char array is pinned and passed as UTF-16 because of CharSet.Unicode, and no
        /// SizeParamIndex describes it, so its capacity is whatever the caller allocated. The count
        /// is passed by reference, so its value after the call may differ from the one passed in.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int GetMetadata(IntPtr sdk_handle, [Out] char[] metadata, ref uint chars);

        /// <summary>
        /// The only call without an SDK handle besides the version and consent queries. It is keyed
        /// by the telemetry id and options strings alone, so it does not depend on a live
        /// InitializeEx handle from this side.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int Upload([In][MarshalAs(UnmanagedType.LPWStr)] string TelemetryId,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string Options);

        /// <summary>
        /// Indexes run sdk_handle 0, handle 1, name 2, count 3, sum 4, timestamp 5, keys 6, values
        /// 7, so segs is 8. The handle is written back by reference and is later released through
        /// DestroyEvent. The timestamp is a 64-bit ulong on both platforms.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int GenerateEventEx(IntPtr sdk_handle, ref IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name, uint count, double sum, ulong timestamp,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);

        /// <summary>
        /// Releases the handle that GenerateEventEx wrote. It goes in by value, so the caller's
        /// IntPtr keeps its old value and must not be handed to RecordSessionEx or DestroyEvent
        /// again after this call.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int DestroyEvent(IntPtr sdk_handle, IntPtr handle);

        /// <summary>
        /// Two size links: SizeParamIndex 5 on events points at evts, counting sdk_handle 0, name
        /// 1, timestamp 2, duration 3, events 4. SizeParamIndex 8 on keys and values points at
        /// segs, after evts 5, keys 6 and values 7. The IntPtr entries are passed through
        /// unchanged, so each must be a value the native library accepts.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int RecordSessionEx(IntPtr sdk_handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name, ulong timestamp, uint duration,
                                [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] IntPtr[] events,
                                uint evts,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);
    }

    /// <summary>
    /// These PInvoke objects are calling into the native SDK dll
    /// </summary>
    /// <remarks>There is 1 to 1 relationship between these and their cresponding native calls.</remarks>
    /// 
    internal static class NativeMethods64
    {
        /// <summary>
        /// Same declarations as NativeMethods32, but loaded from the x64 folder. Any signature
        /// change must be made in both classes and in the delegates in Telemetry.
        /// </summary>
        internal const string IntelAnalyticsNativeDll = @"x64\intel-ias2.dll";

        /// <summary>
        /// Takes no SDK handle, and the answer comes back through has_feature as a uint. That value
        /// should only be read when the returned status reports success, since a failing call may
        /// leave it unchanged.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int HasSystemConsentFeature(ref uint has_feature);

        /// <summary>
        /// In this class IntPtr is eight bytes where the 32-bit class has four, while uint, ulong
        /// and double keep their sizes. Only the handle-sized arguments differ at the native
        /// boundary, and the managed signatures stay identical.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int GetApiVersion(ref uint major, ref uint minor);

        /// <summary>
        /// Parameter order and SizeParamIndex values match the 32-bit declaration so one delegate
        /// type fits both.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int InitializeEx(ref IntPtr sdk_handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string AppName,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string AppVersion,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string TelemetryId,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string Options,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string StoreFolder,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);

        /// <summary>
        /// As in the 32-bit class, the handle is passed by value and stays set in managed code
        /// after teardown. Clearing it is left to the caller. If the process bitness does not match
        /// this DLL, the first call into the class fails to load the library instead of running.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int Deinitialize(IntPtr sdk_handle);

        /// <summary>
        /// Indexes run sdk_handle 0, handle 1, name 2, keys 3, values 4, so segs is 5. The session
        /// handle comes back through the ref parameter, and EndSession later consumes it.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int BeginSessionEx(IntPtr sdk_handle, ref IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);

        /// <summary>
        /// Ends the session named by the second handle. A handle that did not come from
        /// BeginSessionEx under the same SDK handle is passed through without any managed check.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int EndSession(IntPtr sdk_handle, IntPtr handle);

        /// <summary>
        /// Records into the session given by handle, passed by value. Unlike GenerateEventEx, it
        /// takes no timestamp and writes back no handle. With name 2, count 3, sum 4, keys 5 and
        /// values 6, segs lands at index 7.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int RecordEventEx(IntPtr sdk_handle, IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name, uint count, double sum,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);

        /// <summary>
        /// The payload is marshalled as unsigned bytes, and SizeParamIndex 4 ties its length to
        /// payloadLength. That length should not exceed payload.Length, because a larger value
        /// would let the native side read past the array. segs at 7 sizes the key and value arrays.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int Attach(IntPtr sdk_handle, IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name,
                                [In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 4)] byte[] payload,
                                uint payloadLength,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                uint segs, ref Guid guid);

        /// <summary>
        /// Same single-handle call as the 32-bit Flush. Its only result is the int status.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int Flush(IntPtr sdk_handle);

        /// <summary>
        /// Mirrors the 32-bit AttachFile exactly, with segs at index 7 and the guid at 8. Keeping
        /// those positions identical lets a caller treat both classes the same way.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int AttachFile(IntPtr sdk_handle, IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string filepath,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string options,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                uint segs, ref Guid guid);

        /// <summary>
        /// Two things come back here: the int status and the updated chars value. Callers should
        /// size the buffer from the count they pass in, since the marshaller copies into the
        /// existing array and does not grow it.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int GetMetadata(IntPtr sdk_handle, [Out] char[] metadata, ref uint chars);

        /// <summary>
        /// Like the 32-bit Upload, it takes no SDK handle. Both strings go out as null-terminated
        /// UTF-16 pointers because of the LPWStr marshalling.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int Upload([In][MarshalAs(UnmanagedType.LPWStr)] string TelemetryId,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string Options);

        /// <summary>
        /// Same layout as the 32-bit GenerateEventEx, with segs at 8. The handle it writes is eight
        /// bytes wide here, which is why the handle parameters are IntPtr and not a fixed-size
        /// integer.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int GenerateEventEx(IntPtr sdk_handle, ref IntPtr handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name, uint count, double sum, ulong timestamp,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);

        /// <summary>
        /// Takes the SDK handle and an event handle, both by value. The result is only the status
        /// code.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int DestroyEvent(IntPtr sdk_handle, IntPtr handle);

        /// <summary>
        /// Same two size links as the 32-bit RecordSessionEx: evts at index 5 sizes events, and
        /// segs at index 8 sizes keys and values. Each IntPtr in events is eight bytes in this
        /// class.
        /// </summary>
        [DllImport(IntelAnalyticsNativeDll, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Error)]
        internal static extern int RecordSessionEx(IntPtr sdk_handle,
                                [In][MarshalAs(UnmanagedType.LPWStr)] string name, ulong timestamp, uint duration,
                                [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] IntPtr[] events,
                                uint evts,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] keys,
                                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8, ArraySubType = UnmanagedType.LPWStr)] string[] values,
                                [In] uint segs);
    }
}
