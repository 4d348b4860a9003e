using System.Windows.Media;

namespace PerfTune.Managers
{
    /// <summary>
    /// The saved state of one trend line, one TrendState element of the trend settings file; the
    /// colour is kept as its text, "#AARRGGBB".
    /// </summary>
    public class TrendState
    {
        public string Id { get; set; }

        public string Color { get; set; }

        public int SortOrder { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsDisplayed { get; set; }

        public static Color GetColorFromString(string color)
        {
            return (Color)ColorConverter.ConvertFromString(color);
        }

        public Color GetColor()
        {
            return GetColorFromString(Color);
        }

        public void SetColor(Color color)
        {
            Color = color.ToString();
        }
    }
}
