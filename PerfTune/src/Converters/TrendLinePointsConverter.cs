namespace PerfTune.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using PerfTune.ViewModels.Trend;

    /// <summary>
    /// Converts a trend line into the points of its graph: display point i sits at i slots of
    /// ControlWidth / NumPoints from the left, the slot UpdateViewLinePosition reads back, and a
    /// normalized value of 0 to 100 spans the control's height from the bottom.
    /// </summary>
    public class TrendLinePointsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var pointCol = new PointCollection();
            TrendLine line = value as TrendLine;
            if (line != null && line.NumPoints > 0)
            {
                double step = line.ControlWidth / line.NumPoints;
                lock (line.DisplayPoints)
                {
                    for (int i = 0; i < line.DisplayPoints.Count; i++)
                    {
                        double y = line.ControlHeight * (1 - (double)line.DisplayPoints[i].NormalizedValue / 100);
                        pointCol.Add(new Point(i * step, y));
                    }
                }
            }

            return pointCol;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("");
        }
    }
}
