// STAND-IN: this is not LiveCharts 0.9. It is a small stand-in with the members PerfTune's view
// models and views use: a half-circle gauge that fills from From to Value, coloured from
// FromColor to ToColor, with its value written by LabelFormatter.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    public class Gauge : FrameworkElement
    {
        public static readonly DependencyProperty FromProperty = Register(nameof(From), typeof(double), 0.0);

        public static readonly DependencyProperty ToProperty = Register(nameof(To), typeof(double), 100.0);

        public static readonly DependencyProperty ValueProperty = Register(nameof(Value), typeof(double), 0.0);

        public static readonly DependencyProperty FromColorProperty = Register(nameof(FromColor), typeof(Color), Colors.SteelBlue);

        public static readonly DependencyProperty ToColorProperty = Register(nameof(ToColor), typeof(Color), Colors.SteelBlue);

        public static readonly DependencyProperty LabelFormatterProperty = Register(nameof(LabelFormatter), typeof(Func<double, string>), null);

        public double From
        {
            get { return (double)GetValue(FromProperty); }
            set { SetValue(FromProperty, value); }
        }

        public double To
        {
            get { return (double)GetValue(ToProperty); }
            set { SetValue(ToProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public Color FromColor
        {
            get { return (Color)GetValue(FromColorProperty); }
            set { SetValue(FromColorProperty, value); }
        }

        public Color ToColor
        {
            get { return (Color)GetValue(ToColorProperty); }
            set { SetValue(ToColorProperty, value); }
        }

        /// <summary>Writes the value under the arc; without it the value is written as it is.</summary>
        public Func<double, string> LabelFormatter
        {
            get { return (Func<double, string>)GetValue(LabelFormatterProperty); }
            set { SetValue(LabelFormatterProperty, value); }
        }

        /// <summary>
        /// Unlike the LiveCharts Gauge, which animates its fill toward a new Value, this stub
        /// redraws at once with the final value.
        /// </summary>
        protected override void OnRender(DrawingContext context)
        {
            double radius = Math.Min(ActualWidth / 2, ActualHeight) * 0.8;
            if (radius <= 0)
            {
                return;
            }

            Point centre = new Point(ActualWidth / 2, (ActualHeight + radius) / 2);
            double fraction = To > From ? Math.Max(0, Math.Min(1, (Value - From) / (To - From))) : 0;
            Brush fill = new LinearGradientBrush(FromColor, ToColor, 0);
            context.DrawGeometry(null, new Pen(Brushes.LightGray, radius / 4), Arc(centre, radius, 1));
            if (fraction > 0)
            {
                context.DrawGeometry(null, new Pen(fill, radius / 4), Arc(centre, radius, fraction));
            }

            string label = LabelFormatter?.Invoke(Value) ?? Value.ToString(CultureInfo.CurrentCulture);
            FormattedText text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), Math.Max(radius / 4, 8), TextElement.GetForeground(this), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            context.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height));
        }

        /// <summary>The arc from the left end of the half circle, clockwise over the top, through fraction of it.</summary>
        private static Geometry Arc(Point centre, double radius, double fraction)
        {
            double angle = Math.PI * (1 - fraction);
            Point end = new Point(centre.X + radius * Math.Cos(angle), centre.Y - radius * Math.Sin(angle));
            PathFigure figure = new PathFigure { StartPoint = new Point(centre.X - radius, centre.Y) };
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
            return new PathGeometry(new[] { figure });
        }

        private static DependencyProperty Register(string name, Type type, object defaultValue)
        {
            return DependencyProperty.Register(name, type, typeof(Gauge),
                new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
        }
    }
}
