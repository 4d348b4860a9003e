using System.Windows.Controls;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTune.ViewModels;

namespace PerfTune.Views
{
    /// <summary>
    /// App-profile and hotkey-profile pairing: which profile each application or hotkey applies.
    /// </summary>
    public partial class MidnightCanyonView : UserControl
    {
        public MidnightCanyonView()
        {
            InitializeComponent();
            if (DesignerManager.InteractiveMode)
            {
                var viewModel = new MidnightCanyonViewModel(new WpfDispatcher(Dispatcher), IoC.Resolve<IStateManager>());
                viewModel.Initialize();
                DataContext = viewModel;
            }
        }
    }
}
