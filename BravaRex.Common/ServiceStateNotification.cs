using System;

namespace BravaRex.Common
{
    /// <summary>
    /// Service life-cycle events that engine parts react to: the service about to stop, and the
    /// system entering and leaving suspend.
    /// </summary>
    public interface IServiceStateNotification
    {
        event EventHandler OnServicePreShutDown;
        event EventHandler OnSystemEnteringSuspend;
        event EventHandler OnSystemResumingFromSuspend;
    }

    /// <summary>
    /// The host's side of IServiceStateNotification: the host calls the Notify methods when the
    /// service stops or the system suspends and resumes, and each raises its event.
    /// </summary>
    public class ServiceStateNotification : IServiceStateNotification, IDisposable
    {
        public event EventHandler OnServicePreShutDown;
        public event EventHandler OnSystemEnteringSuspend;
        public event EventHandler OnSystemResumingFromSuspend;

        public void NotifyServiceShutDown()
        {
            OnServicePreShutDown?.Invoke(this, EventArgs.Empty);
        }

        public void NotifySystemEnteringSuspend()
        {
            OnSystemEnteringSuspend?.Invoke(this, EventArgs.Empty);
        }

        public void NotifySystemResumingFromSuspend()
        {
            OnSystemResumingFromSuspend?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            OnServicePreShutDown = null;
            OnSystemEnteringSuspend = null;
            OnSystemResumingFromSuspend = null;
        }
    }
}
