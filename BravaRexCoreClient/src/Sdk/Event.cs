namespace Intel.Overclocking.SDK.Event
{
    using System;

    /// <summary>
    /// Events the server broadcasts: the system going to sleep and waking, and its monitoring
    /// starting or stopping.
    /// </summary>
    public interface IEventBroadcastLibrary
    {
        event Action<bool> OnMonitorStateChanged;

        event Action XtuGoingToSleep;

        event Action XtuWakeFromSleep;

        void Initialize();
    }

    /// <summary>
    /// The process's one event library. No server endpoint carries these events yet (the
    /// contracts are request and reply only), so none is raised.
    /// </summary>
    public class EventBroadcastLibrary : IEventBroadcastLibrary
    {
        public static EventBroadcastLibrary Instance { get; } = new EventBroadcastLibrary();

        public event Action<bool> OnMonitorStateChanged;

        public event Action XtuGoingToSleep;

        public event Action XtuWakeFromSleep;

        public void Initialize()
        {
        }
    }
}
