/*
 * Builds the controls shown for the auto-tune DAP settings: each id from IAutoTuneDapSettings is
 * matched against the manual tuning manager's controls and wrapped in a DapControlViewModel, in
 * the order of the settings.
 */
namespace PerfTune.ViewModels.Dap
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using PerfTune.Interfaces;
    using PerfTune.Managers;
    using PerfTuneCommon;
    using PerfTuneCommon.DataClasses;

    public class DapAutoTuneViewModel
    {
        public List<DapControlViewModel> ControlList { get; set; }

        public void Initialize()
        {
            // Each call makes a new list, so Initialize can be repeated. Any exception is logged
            // and leaves the controls added so far.
            this.ControlList = new List<DapControlViewModel>();

            try
            {
                IAutoTuneDapSettings settings = IoC.Resolve<IAutoTuneDapSettings>();
                Error.Check(settings != null, "AutoTuneDapSettings was null");
                IManualTuningManager manMgr = IoC.Resolve<IManualTuningManager>();
                List<TuningControl> list = manMgr.GetControls();
                foreach (string id in settings.Ids)
                {
                    // Ids with no matching control are skipped, and a duplicated id yields a
                    // duplicate row.
                    var control = list.FirstOrDefault(p => p.Id == id);
                    if (control != null)
                    {
                        this.ControlList.Add(new DapControlViewModel(control));
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogException(ex);
            }
        }
    }
}
