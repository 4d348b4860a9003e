using Intel.Overclocking.SDK.Profile;
using PerfTuneCommon.DataClasses;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// One control in the DAP panel: its values, which it announces again whenever the control's
    /// values are updated, and its place in the panel, which starts at the control's sort order.
    /// </summary>
    public class DapControlViewModel : ViewModelBase<DapControlViewModel>
    {
        private readonly TuningControl control;

        public DapControlViewModel(TuningControl control)
        {
            this.control = control;
            DapOrder = control.SortOrder;
            control.OnUpdateValues += (sender, e) =>
            {
                NotifyPropertyChanged(nameof(ActiveValue));
                NotifyPropertyChanged(nameof(ProposedValue));
            };
        }

        public string Id
        {
            get { return control.Id; }
        }

        public int DapOrder { get; set; }

        public string DisplayName
        {
            get { return control.Name; }
        }

        public TuningValue ActiveValue
        {
            get { return control.ActiveValue; }
        }

        public TuningValue ProposedValue
        {
            get { return control.ProposedValue; }
        }
    }
}
