/*
 * Raises collection-change notifications on the UI thread when the change happens on another
 * thread. OnCollectionChanged takes the dispatcher of the first subscriber whose target is a
 * DispatcherObject. If the current thread lacks access to it, the method re-enters itself
 * synchronously through that dispatcher at DataBind priority. There the access check passes, and
 * every subscriber is called in order.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using System.Windows.Threading;

namespace PerfTune.Utilities
{
    public class SyncronizedObservableCollection<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var eh = CollectionChanged;

            if (eh != null)
            {
                Dispatcher dispatcher =
                  (from nh in eh.GetInvocationList().Cast<NotifyCollectionChangedEventHandler>()
                   let dpo = nh.Target as DispatcherObject
                   where dpo != null
                   select dpo.Dispatcher).FirstOrDefault();

                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(DispatcherPriority.DataBind, (System.Action)(() => OnCollectionChanged( e )));
                }
                else
                {
                    foreach (NotifyCollectionChangedEventHandler nh in eh.GetInvocationList())
                        nh.Invoke( this, e );
                }
            }
        }
    }
}
