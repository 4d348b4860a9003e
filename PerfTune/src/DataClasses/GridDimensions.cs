namespace PerfTune.DataClasses
{
    /// <summary>
    /// The size of a chart's drawing area, which the chart sets as it is laid out and its
    /// converters scale the drawn points to.
    /// </summary>
    public class GridDimensions
    {
        public double Width { get; set; }

        public double Height { get; set; }
    }
}
