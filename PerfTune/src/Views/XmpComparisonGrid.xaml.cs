/*
 * A grid control that exposes a list of XMP comparison items as a dependency property, default
 * null. It sets itself as its own data context, so its XAML can bind to that list directly.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PerfTune.ViewModels;

namespace PerfTune.Views
{
    public partial class XmpComparisonGrid
    {
        public XmpComparisonGrid()
        {
            DataContext = this;
            InitializeComponent();
        }

        public static readonly DependencyProperty ComparisonItemsProperty =
            DependencyProperty.Register("ComparisonItems", typeof (List<XmpComparisonItem>), typeof (XmpComparisonGrid), new UIPropertyMetadata(null));

        public List<XmpComparisonItem> ComparisonItems
        {
            get { return (List<XmpComparisonItem>)GetValue(ComparisonItemsProperty); }
            set { SetValue(ComparisonItemsProperty, value); }
        }
    }
}
