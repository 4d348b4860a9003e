namespace PerfTune.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;
    using PerfTune.DataClasses;
    using PerfTune.ViewModels;

    /// <summary>
    /// Converts a controller line into the points of the cooling graph
    /// </summary>
    public class CoolingGraphConverter : IValueConverter
    {
        /// <summary>
        /// Convert a controller line into a point collection scaled to the grid dimensions
        /// </summary>
        /// <param name="value">Controller line</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Grid dimensions of the graph</param>
        /// <param name="culture">Culture of the user</param>
        /// <returns>Point collection of the line</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ControllerLine controller = value as ControllerLine;
            GridDimensions measurements = parameter as GridDimensions;

            if (controller != null && measurements != null)
            {
                var pointCol = new PointCollection();
                for (int i = 0; i < controller.Points.Count; i++)
                {
                    // Duty cycle spans 0 to 100 over the height and temperature spans 0 to 150
                    // over the width. This matches the 0 to 150 range that ThermalControllerLine
                    // draws.
                    double yMultiplier = measurements.Height / 100;
                    double xMultiplier = measurements.Width / 150;

                    // WPF y grows downward, so the duty is subtracted from the height to put 0 at
                    // the bottom. Example: height 200 and width 300, with duty 25 at temperature
                    // 75, give y = 200 - 50 = 150 and x = 150.
                    double y1 = measurements.Height - (yMultiplier * (double)controller.Points[i].DutyCycle);
                    double x1 = (double)controller.Points[i].Temperature * xMultiplier;
                    Point p1 = new Point(x1, y1);
                    pointCol.Add(p1);
                }

                return pointCol;
            }

            // A null or wrong-typed value or parameter yields an empty collection instead of an
            // exception.
            return new PointCollection();
        }

        /// <summary>
        /// Covert the points back
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>Convert back really doesn't happen as this is a one way converter</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a two-way binding that reaches this throws.
            throw new NotSupportedException("");
        }
    }
}
