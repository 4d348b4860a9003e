/*
 * Routes diagnostic messages through one trace source to an ETW event provider listener. The
 * static constructor builds both on first use, adds the listener to the global Trace listeners
 * only when a debugger is attached, and hooks process exit to tear them down. Each level method
 * writes only while the source exists, so calls after Uninitialize are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.Eventing;
namespace Intel
{
    /// <summary>
    ///   Implements basic logging of the analytics process.  It logs
    /// via a trace source the description of the session and the API's
    /// called from the observed non-native language.
    /// </summary>
    internal static class Log
    {
        static Log()
        {
            Initialize(Debugger.IsAttached);

            // Teardown runs on process exit so the source is flushed and closed before the process
            // ends.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                Uninitialize();
            };
        }

        internal static void Initialize(bool withTraceListener)
        {
            // The listener writes to the event provider identified by _providerGuid, passed in its
            // string form.
            _listener = new EventProviderTraceListener(_providerGuid.ToString());

            // SourceLevels.All lets every event type through the source's switch, including the
            // combined types used below.
            _source = new TraceSource("Intel.Analytics.InteropProvider", SourceLevels.All);
            if (_source.Listeners != null)
                _source.Listeners.Add(_listener);

            // When true, plain System.Diagnostics.Trace calls elsewhere in the process also reach
            // the provider.
            if (withTraceListener)
                System.Diagnostics.Trace.Listeners.Add(_listener);

            // Written after the source and listener are in place, so this entry is recorded.
            Warning("Log is starting logging");
        }

        internal static void Uninitialize()
        {
            Warning("Log is stopping logging");

            if (_listener != null && System.Diagnostics.Trace.Listeners.Contains(_listener))
            {
                System.Diagnostics.Trace.Listeners.Remove(_listener);
            }

            if (_source != null)
            {
                // Flush precedes Close so buffered entries reach the listener before it closes.
                _source.Flush();
                _source.Close();
                if (_source.Listeners != null)
                    _source.Listeners.Remove(_listener);
                // Nulling the source turns every later logging call into a no-op.
                _source = null;
            }

            _listener = null;
        }

        #region Trace

        internal static void Critical(string message)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Critical, 0, message, EmptyArgs);
        }
        internal static void Critical(string message, object[] args)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Critical, 0, message, args);
        }
        internal static void Error(string message)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Error, 0, message, EmptyArgs);
        }
        internal static void Error(string message, object[] args)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Error, 0, message, args);
        }
        internal static void Warning(string message)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Critical | TraceEventType.Error, 0, message, EmptyArgs);
        }
        internal static void Warning(string message, object[] args)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Critical | TraceEventType.Error, 0, message, args);
        }
        internal static void Info(string message)
        {
            // Info entries are emitted with type Warning (4).
            if (_source != null)
                _source.TraceEvent(TraceEventType.Warning, 0, message, EmptyArgs);
        }
        internal static void Info(string message, object[] args)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Warning, 0, message, args);
        }
        internal static void Trace(string message)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Critical | TraceEventType.Warning, 0, message, EmptyArgs);
        }
        internal static void Trace(string message, object[] args)
        {
            if (_source != null)
                _source.TraceEvent(TraceEventType.Critical | TraceEventType.Warning, 0, message, args);
        }

        #endregion Trace

        #region Member Variables

        /// <summary>
        /// Identifies the event provider the listener writes to.
        /// </summary>
        private static Guid _providerGuid = new Guid("8278A894-5875-4907-B3ED-FB3AC5F6FF6C");

        private static EventProviderTraceListener _listener;

        private static TraceSource _source;

        /// <summary>
        /// Shared zero-length argument array for the single-argument overloads, so no array is
        /// allocated per call.
        /// </summary>
        private static readonly object[] EmptyArgs = new object[0];

        #endregion
    }
}
