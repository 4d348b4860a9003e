// STAND-IN: this is not LiveCharts 0.9. It is a small stand-in with the members PerfTune's view
// models use: the series a chart draws, and how their values map to X and Y.
using System;
using System.Collections.ObjectModel;
using LiveCharts.Configurations;

namespace LiveCharts
{
    /// <summary>What a chart needs of a series.</summary>
    public interface ISeriesView
    {
        string Title { get; }

        IChartValues Values { get; set; }

        bool IsSeriesVisible { get; }

        /// <summary>The mapper of the collection the series is in.</summary>
        IPointMapper Configuration { get; set; }
    }

    /// <summary>The series of a chart, sharing one mapper from value to point.</summary>
    public class SeriesCollection : ObservableCollection<ISeriesView>
    {
        public SeriesCollection(IPointMapper configuration)
        {
            Configuration = configuration;
        }

        public IPointMapper Configuration { get; }

        protected override void InsertItem(int index, ISeriesView item)
        {
            item.Configuration = Configuration;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, ISeriesView item)
        {
            item.Configuration = Configuration;
            base.SetItem(index, item);
        }
    }
}

namespace LiveCharts.Configurations
{
    /// <summary>Maps a plotted value to its X and Y.</summary>
    public interface IPointMapper
    {
        void Map(object value, ChartPoint point);
    }

    /// <summary>Builds the mappers.</summary>
    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>()
        {
            return new CartesianMapper<T>();
        }
    }

    /// <summary>Maps a value of type T to X and Y through the functions given.</summary>
    public class CartesianMapper<T> : IPointMapper
    {
        private Func<T, double> x = value => 0;
        private Func<T, double> y = value => 0;

        public CartesianMapper<T> X(Func<T, double> mapX)
        {
            x = mapX;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> mapY)
        {
            y = mapY;
            return this;
        }

        void IPointMapper.Map(object value, ChartPoint point)
        {
            point.X = x((T)value);
            point.Y = y((T)value);
        }
    }
}
