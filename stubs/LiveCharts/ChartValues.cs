// STAND-IN: this is not LiveCharts 0.9. It is a small stand-in with the members PerfTune's view
// models use; the values a series plots, and the point the chart hands to a click.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace LiveCharts
{
    /// <summary>The values of a series, in the order they are plotted.</summary>
    public interface IChartValues : IList, INotifyCollectionChanged
    {
        /// <summary>Raised when a value that notifies its changes changes.</summary>
        event EventHandler PointChanged;
    }

    /// <summary>Plotted values; the chart redraws when the list or one of its values changes.</summary>
    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
        public event EventHandler PointChanged;

        protected override void InsertItem(int index, T item)
        {
            Watch(item, true);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            Watch(this[index], false);
            Watch(item, true);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            Watch(this[index], false);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
            {
                Watch(item, false);
            }

            base.ClearItems();
        }

        private void Watch(T item, bool watch)
        {
            if (item is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged -= OnItemChanged;
                if (watch)
                {
                    notifying.PropertyChanged += OnItemChanged;
                }
            }
        }

        private void OnItemChanged(object sender, PropertyChangedEventArgs e)
        {
            PointChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>One plotted value: its index in the series (Key), its coordinates and its series.</summary>
    public class ChartPoint
    {
        public int Key { get; internal set; }

        public double X { get; internal set; }

        public double Y { get; internal set; }

        /// <summary>The value the point was mapped from.</summary>
        public object Instance { get; internal set; }

        public ISeriesView SeriesView { get; internal set; }
    }
}
