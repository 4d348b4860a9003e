using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModels;
using StandardTheme;

namespace PerfTune.Views
{
    /// <summary>
    /// Chooses the comparison columns of the dashboard and, per category, the controls it shows
    /// and their order.
    /// </summary>
    public partial class DapConfigurationView : CustomWindow
    {
        private readonly List<DapConfigurationCategoryViewModel> categories;

        public DapConfigurationView()
        {
            InitializeComponent();
            categories = IoC.Resolve<ICategoryModel>().GetDapCategories().Select(c => new DapConfigurationCategoryViewModel(c)).ToList();
            Categories.ItemsSource = categories;
            DataContext = IoC.Resolve<IDapConfigurationManager>();
        }

        private void Revert_Click(object sender, RoutedEventArgs e)
        {
            categories.ForEach(c => c.RevertToDefaults());
        }
    }
}
