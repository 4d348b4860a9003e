using System;

namespace BravaRex.Common
{
    /// <summary>
    /// One stretch of throttling a stress run saw on a throttle monitor: the monitor, the reason it
    /// names, when it began and when it was last seen or concluded.
    /// </summary>
    public class ThrottleEvent
    {
        public ThrottleEvent(uint monitorId, string cause, DateTime start)
        {
            this.monitorId = monitorId;
            this.cause = cause;
            throttleTimeStart = start;
            throttleTimeEnd = start;
        }

        public uint monitorId { get; private set; }

        public string cause { get; private set; }

        public DateTime throttleTimeStart { get; private set; }

        public DateTime throttleTimeEnd { get; private set; }

        public void UpdateEndTime(DateTime end)
        {
            throttleTimeEnd = end;
        }

        /// <summary>
        /// Ends an event that is still throttling: it lasts until now.
        /// </summary>
        public void ConcludeEvent()
        {
            throttleTimeEnd = DateTime.Now;
        }
    }
}
