using System.Windows;
using System.Windows.Controls;

namespace StandardTheme
{
    /// <summary>
    /// The slider of the tuning controls. Its template (Themes/Generic.xaml) names its thumb
    /// PART_Thumb, whose drag events the view models' slider handler registers once.
    /// </summary>
    public class TuningSlider : Slider
    {
        static TuningSlider()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TuningSlider), new FrameworkPropertyMetadata(typeof(TuningSlider)));
        }

        /// <summary>Whether the thumb's drag events have been registered.</summary>
        public bool ThumbEventsRegistered { get; set; }
    }
}
