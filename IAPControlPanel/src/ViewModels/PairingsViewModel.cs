namespace IAPControlPanel.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading;
    using IAPControlPanel.Storage;

    /// <summary>
    /// The pairings list the window shows, grouped and sorted through its default view.
    /// </summary>
    public class PairingsViewModel : ObservableCollection<IPairingItem>
    {
        /// <summary>
        /// The thread that created the list (the UI thread), to which changes are posted.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        /// <summary>
        /// Refills the list in place, so the view's grouping and sorting stay; called from another
        /// thread, it reads the pairings there and refills on the list's own thread.
        /// </summary>
        public void LoadFromList(IEnumerable<IPairingItem> pairings)
        {
            var items = pairings.ToList();
            if (_context == null || _context == SynchronizationContext.Current)
            {
                Refill(items);
            }
            else
            {
                _context.Post(state => Refill(items), null);
            }
        }

        private void Refill(List<IPairingItem> items)
        {
            Clear();
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
