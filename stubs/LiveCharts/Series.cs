// STAND-IN: this is not LiveCharts 0.9. It is a small stand-in with the members PerfTune's view
// models use: a line series, its look as dependency properties, and the points it plots. What the
// view models read or set from their worker threads (Title, Values, IsSeriesVisible,
// PointGeometrySize) are plain properties, served on any thread; the chart redraws on its own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Configurations;

namespace LiveCharts.Wpf
{
    /// <summary>A series of values a chart draws; raises Changed when the chart should redraw.</summary>
    public abstract class Series : FrameworkElement, ISeriesView
    {
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Series));

        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(Series));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Series), new PropertyMetadata(1.0));

        public static readonly DependencyProperty StrokeDashArrayProperty =
            DependencyProperty.Register(nameof(StrokeDashArray), typeof(DoubleCollection), typeof(Series));

        private readonly List<ChartPoint> points = new List<ChartPoint>();

        private IChartValues values;

        private bool isSeriesVisible = true;

        internal event EventHandler Changed;

        public string Title { get; set; }

        public IChartValues Values
        {
            get
            {
                return values;
            }

            set
            {
                if (values != null)
                {
                    values.CollectionChanged -= OnChanged;
                    values.PointChanged -= OnChanged;
                }

                values = value;
                if (values != null)
                {
                    values.CollectionChanged += OnChanged;
                    values.PointChanged += OnChanged;
                }

                OnChanged(this, EventArgs.Empty);
            }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public DoubleCollection StrokeDashArray
        {
            get { return (DoubleCollection)GetValue(StrokeDashArrayProperty); }
            set { SetValue(StrokeDashArrayProperty, value); }
        }

        public bool IsSeriesVisible => isSeriesVisible;

        public IPointMapper Configuration { get; set; }

        /// <summary>One point per value, by index (Key); the same point objects from call to call.</summary>
        public IEnumerable<ChartPoint> ChartPoints
        {
            get
            {
                int count = Values?.Count ?? 0;
                if (points.Count > count)
                {
                    points.RemoveRange(count, points.Count - count);
                }

                while (points.Count < count)
                {
                    points.Add(new ChartPoint { Key = points.Count, SeriesView = this });
                }

                foreach (ChartPoint point in points)
                {
                    point.Instance = Values[point.Key];
                    Configuration?.Map(point.Instance, point);
                }

                return new ReadOnlyCollection<ChartPoint>(points);
            }
        }

        /// <summary>Draws the series with toScreen placing a point; bottom is the chart's lowest y.</summary>
        internal abstract void Draw(DrawingContext context, Func<ChartPoint, Point> toScreen, double bottom);

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                isSeriesVisible = (Visibility)e.NewValue == Visibility.Visible;
            }

            if (e.Property == VisibilityProperty || typeof(Series).IsAssignableFrom(e.Property.OwnerType))
            {
                OnChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Tells the chart to redraw; it may come from any thread.</summary>
        protected void OnChanged(object sender, EventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Draws its values as straight lines between points, filled down to the chart's bottom.</summary>
    public class LineSeries : Series
    {
        public static readonly DependencyProperty LineSmoothnessProperty =
            DependencyProperty.Register(nameof(LineSmoothness), typeof(double), typeof(LineSeries), new PropertyMetadata(0.7));

        private double pointGeometrySize = 8.0;

        /// <summary>Kept for the callers; this stand-in draws straight lines whatever its value.</summary>
        public double LineSmoothness
        {
            get { return (double)GetValue(LineSmoothnessProperty); }
            set { SetValue(LineSmoothnessProperty, value); }
        }

        /// <summary>The diameter of the dot drawn at each point.</summary>
        public double PointGeometrySize
        {
            get
            {
                return pointGeometrySize;
            }

            set
            {
                pointGeometrySize = value;
                OnChanged(this, EventArgs.Empty);
            }
        }

        internal override void Draw(DrawingContext context, Func<ChartPoint, Point> toScreen, double bottom)
        {
            Pen pen = new Pen(Stroke, StrokeThickness);
            if (StrokeDashArray != null)
            {
                pen.DashStyle = new DashStyle(StrokeDashArray, 0);
            }

            // A value that is not a number breaks the line; each unbroken run is one polyline.
            List<Point> run = new List<Point>();
            foreach (ChartPoint point in ChartPoints)
            {
                if (double.IsNaN(point.X) || double.IsNaN(point.Y))
                {
                    DrawRun(context, pen, run, bottom);
                    run.Clear();
                    continue;
                }

                run.Add(toScreen(point));
            }

            DrawRun(context, pen, run, bottom);
        }

        private void DrawRun(DrawingContext context, Pen pen, List<Point> run, double bottom)
        {
            if (run.Count == 0)
            {
                return;
            }

            if (Fill != null && run.Count > 1)
            {
                List<Point> area = new List<Point>(run) { new Point(run[run.Count - 1].X, bottom), new Point(run[0].X, bottom) };
                context.DrawGeometry(Fill, null, Polyline(area, true));
            }

            context.DrawGeometry(null, pen, Polyline(run, false));
            foreach (Point point in run)
            {
                context.DrawEllipse(Stroke, null, point, PointGeometrySize / 2, PointGeometrySize / 2);
            }
        }

        private static Geometry Polyline(List<Point> points, bool closed)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(points[0], closed, closed);
                context.PolyLineTo(points.GetRange(1, points.Count - 1), true, false);
            }

            geometry.Freeze();
            return geometry;
        }
    }
}
