/*
 * Adds in-place sorting and a forced refresh to ObservableCollection. Each Sort overload builds a
 * LINQ ordering of the current items and hands it to ApplySort. ApplySort reorders the collection
 * through Move calls, so bound views receive move notifications rather than a reset. Refresh
 * raises a Reset notification without changing the contents.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace PerfTune.Utilities
{
    public class SortableObservableCollection<T> : ObservableCollection<T>
    {
        public SortableObservableCollection()
            : base()
        {

        }
        public SortableObservableCollection(List<T> list)
            : base( list )
        {

        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Portability","CA1903:UseOnlyApiFromTargetedFramework",MessageId = "System.Collections.ObjectModel.ObservableCollection`1<!0>.#.ctor(System.Collections.Generic.IEnumerable`1<!0>)",Justification = "This was a bad SCA hit" )]
        public SortableObservableCollection(IEnumerable<T> collection)
            : base( collection )
        {

        }

        public void Refresh()
        {
            OnCollectionChanged( new NotifyCollectionChangedEventArgs( NotifyCollectionChangedAction.Reset ) );
        }

        public void Sort<TKey>(System.Func<T,TKey> keySelector, ListSortDirection direction = ListSortDirection.Ascending)
        {
            switch (direction)
            {
                case ListSortDirection.Ascending:
                    ApplySort( Items.OrderBy( keySelector ) );
                    break;
                case ListSortDirection.Descending:
                    ApplySort( Items.OrderByDescending( keySelector ) );
                    break;
            }
        }

        public void Sort<TKey>(System.Func<T,TKey> keySelector, System.Collections.Generic.IComparer<TKey> comparer)
        {
            ApplySort( Items.OrderBy( keySelector, comparer ) );
        }

        /// <summary>
        /// Materializes the order first, then moves each item from its current index to its sorted
        /// index. For [C, A, B] sorted to [A, B, C]: A moves from 1 to 0, giving [A, C, B]; B moves
        /// from 2 to 1, giving [A, B, C]; C then stays at 2.
        /// </summary>
        private void ApplySort(IEnumerable<T> sortedItems)
        {
            var sortedItemsList = sortedItems.ToList();

            foreach (var item in sortedItemsList)
            {
                Move( IndexOf( item ),sortedItemsList.IndexOf( item ) );
            }
        }
    }

}
