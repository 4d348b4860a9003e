// STAND-IN: this is not LiveCharts 0.9. It is a small stand-in with the members PerfTune's view
// models and views use: a chart that draws its line series in its bounds, scaled to its Y axis
// (or to the values when the axis sets no limit), and hands a clicked point to DataClickCommand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>An axis' limits; NaN (the default) follows the values.</summary>
    public class Axis : Freezable
    {
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new Axis();
        }
    }

    /// <summary>The axes of a chart; the first one sets the limits.</summary>
    public class AxesCollection : FreezableCollection<Axis>
    {
    }

    /// <summary>
    /// Unlike the LiveCharts CartesianChart, this stub draws no axes, separators, labels, legend or
    /// tooltips and does not animate; it draws only the series.
    /// </summary>
    public class CartesianChart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(CartesianChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((CartesianChart)d).OnSeriesChanged(e)));

        public static readonly DependencyProperty AxisYProperty =
            DependencyProperty.Register(nameof(AxisY), typeof(AxesCollection), typeof(CartesianChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((CartesianChart)d).OnAxisYChanged(e)));

        public static readonly DependencyProperty DataClickCommandProperty =
            DependencyProperty.Register(nameof(DataClickCommand), typeof(ICommand), typeof(CartesianChart));

        private const double Inset = 10;

        private readonly List<Series> shown = new List<Series>();

        private readonly List<KeyValuePair<Point, ChartPoint>> drawn = new List<KeyValuePair<Point, ChartPoint>>();

        public CartesianChart()
        {
            ClipToBounds = true;
            SetValue(AxisYProperty, new AxesCollection());
        }

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }

        public AxesCollection AxisY
        {
            get { return (AxesCollection)GetValue(AxisYProperty); }
            set { SetValue(AxisYProperty, value); }
        }

        /// <summary>Executed with the ChartPoint under the mouse when the left button goes down on it.</summary>
        public ICommand DataClickCommand
        {
            get { return (ICommand)GetValue(DataClickCommandProperty); }
            set { SetValue(DataClickCommandProperty, value); }
        }

        /// <summary>The series are the chart's logical children, so their resource references follow the theme.</summary>
        protected override IEnumerator LogicalChildren => shown.GetEnumerator();

        protected override void OnRender(DrawingContext context)
        {
            drawn.Clear();
            context.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            List<Series> visible = shown.Where(s => s.IsSeriesVisible).ToList();
            List<ChartPoint> points = visible.SelectMany(s => s.ChartPoints)
                .Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)).ToList();
            if (points.Count == 0)
            {
                return;
            }

            // Here only the first Y axis scales every series, whereas a LiveCharts series can pick
            // its Y axis with ScalesYAt; X always follows the values, because the stub has no
            // AxisX.
            Axis axis = AxisY?.FirstOrDefault();
            double minY = double.IsNaN(axis?.MinValue ?? double.NaN) ? points.Min(p => p.Y) : axis.MinValue;
            double maxY = double.IsNaN(axis?.MaxValue ?? double.NaN) ? points.Max(p => p.Y) : axis.MaxValue;
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double bottom = ActualHeight - Inset;
            Func<ChartPoint, Point> toScreen = p => new Point(
                Scale(p.X, minX, maxX, ActualWidth),
                ActualHeight - Scale(p.Y, minY, maxY, ActualHeight));
            foreach (Series series in visible)
            {
                series.Draw(context, toScreen, bottom);
                drawn.AddRange(series.ChartPoints.Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y))
                    .Select(p => new KeyValuePair<Point, ChartPoint>(toScreen(p), p)));
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point mouse = e.GetPosition(this);
            // The last series drawn is on top, so its point wins where points overlap.
            KeyValuePair<Point, ChartPoint> hit = drawn.LastOrDefault(d =>
                (d.Key - mouse).Length <= Math.Max(((d.Value.SeriesView as LineSeries)?.PointGeometrySize ?? 0) / 2, 4));
            if (hit.Value != null && DataClickCommand != null && DataClickCommand.CanExecute(hit.Value))
            {
                DataClickCommand.Execute(hit.Value);
            }
        }

        private static double Scale(double value, double min, double max, double size)
        {
            double span = size - 2 * Inset;
            return max > min ? Inset + (value - min) / (max - min) * span : size / 2;
        }

        private void OnAxisYChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is AxesCollection oldAxes)
            {
                oldAxes.Changed -= OnContentChanged;
            }

            if (e.NewValue is AxesCollection newAxes)
            {
                newAxes.Changed += OnContentChanged;
            }
        }

        private void OnSeriesChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SeriesCollection oldSeries)
            {
                oldSeries.CollectionChanged -= OnCollectionChanged;
            }

            if (e.NewValue is SeriesCollection newSeries)
            {
                newSeries.CollectionChanged += OnCollectionChanged;
            }

            OnCollectionChanged(this, null);
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Series series in shown)
            {
                series.Changed -= OnContentChanged;
                if (series.Parent == this)
                {
                    RemoveLogicalChild(series);
                }
            }

            shown.Clear();
            shown.AddRange(Series?.OfType<Series>() ?? Enumerable.Empty<Series>());
            foreach (Series series in shown)
            {
                series.Changed += OnContentChanged;
                if (series.Parent == null)
                {
                    AddLogicalChild(series);
                }
            }

            Redraw();
        }

        private void OnContentChanged(object sender, EventArgs e)
        {
            Redraw();
        }

        /// <summary>Values may change off the chart's thread; the redraw always runs on it.</summary>
        private void Redraw()
        {
            if (CheckAccess())
            {
                InvalidateVisual();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
            }
        }
    }
}
