/*
 * Queues a delegate with its arguments, in the same call shape as Dispatcher.BeginInvoke.
 */
namespace PerfTune
{
    public interface IViewModelDispatcher
    {
        void BeginInvoke(System.Delegate method, params object[] args);
    }
}
