/*
 * Listens on a background thread for a named, manually reset system event and raises Reset every
 * time it is signalled. The constructor starts the watcher at once, so handlers added later miss
 * any signal that arrives first, and the watcher stops for good on any exception.
 */
using System;
using System.Threading;
using BravaRex.Common;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member
namespace BravaRex.HardwareServices
{
    public class GraphicsDriverService : IGraphicsDriverService
    {
        /// <summary>
        /// Starts with an empty handler so Reset can be invoked without a null check.
        /// </summary>
        public event EventHandler Reset = (b, i) => { };
        private const string DriverResetEventHandleName = "XtuGraphicsDriverReset";

        private const string EventWatchThreadName = "GraphicsDriverEventThread";

        /// <summary>
        /// Graphics Driver Service constructor
        /// </summary>
        public GraphicsDriverService()
        {
            var resetWatchThread = new Thread(GraphicsDriverResetThreadProc)
            {
                Name = EventWatchThreadName,
                IsBackground = true
            };

            resetWatchThread.Start();
        }

        private void GraphicsDriverResetThreadProc()
        {
            Log.LogImportant("Starting graphics driver reset event watch");

            try
            {
                using (var ev = new EventWaitHandle(false, EventResetMode.ManualReset, DriverResetEventHandleName))
                {
                    while (ev.WaitOne())
                    {
                        Log.LogInformation("Received graphics driver reset event signal");
                        Reset(this, EventArgs.Empty);
                        // A manual-reset event stays signalled until it is reset, so without this
                        // WaitOne would return at once and the loop would keep raising Reset.
                        ev.Reset();
                    }
                }
                
            }
            catch (Exception e)
            {
                // Nothing restarts the thread, so after this no further resets are reported.
                Log.LogError(e.ToString() + "Exception caught in the graphics driver reset thread proc. Watcher will terminate.");
            }

            Log.LogError("Graphics driver reset event watcher stopped");
        }
    }
}
#pragma warning restore 1591 // Missing XML comment for publicly visible type or member
