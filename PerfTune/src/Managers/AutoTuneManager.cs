/*
 * Wraps an auto tune model resolved from the IoC container, passes start, cancel, status, script
 * and voltage preview calls on to it, and re-raises its completion event. Initialize must run
 * first, because it sets the model that every other call checks or uses. Start asks the restart
 * manager to start on reboot before it hands the ids to the model.
 */
using System;
using PerfTune;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using BravaRex.Common;
using PerfTune.Interfaces;
using System.Collections.Generic;

namespace PerfTune.Managers
{
    public class AutoTuneManager : IAutoTuneManager
    {

        /// <summary>
        /// Stays null until Initialize resolves it.
        /// </summary>
        private IAutoTuneModel model = null;

        // Fires when the entire Auto Tune process has completed.
        public event Action OnAutoTuneComplete;

        // Call when we start tuning to kick off the timer
        public void ResetTimer()
        {
            Error.Check(model != null);
            model.ResetTimer();
        }

        public bool IsRunning()
        {
            Error.Check(model != null);
            return model.IsAutoTuneRunning();
        }

        public bool Cancel(string scriptId)
        {
            Error.Check(model != null);
            // The model's Cancel takes no id, so scriptId has no effect on which run is cancelled.
            return model.Cancel();
        }

        public List<AutoTuneScript> GetScripts()
        {
            // Needs Initialize to have run.
            List<AutoTuneScript> scripts = model.GetScripts();

            return scripts;
        }


        public Dictionary<string, TuningValue> GetVoltagePreview(string scriptId, string voltageId, string timeId)
        {
            Error.Check(model != null);
            return model.GetVoltagePreview(scriptId, voltageId, timeId);
        }


        // Initialize the model
        public void Initialize()
        {
            model = IoC.Resolve<IAutoTuneModel>();
            Error.Check(model != null, "Auto tune model was null");
            model.Initialize();


            if (model.IsAutoTuneRunning())
            {
                IRestartManager restartManager = IoC.Resolve<IRestartManager>();
            }

            // Subscribed after model.Initialize, so each call to Initialize adds a handler to the
            // model it resolves.
            model.OnAutoTuneComplete += new Action(OnAutoTuneCompleteEvent);
        }


        public void Start(string scriptId, string timeId, string voltageId)
        {
            Error.Check(model != null);
            IManualTuningManager manager = IoC.Resolve<IManualTuningManager>();
            Error.Check(manager != null);

            IRestartManager restartManager = IoC.Resolve<IRestartManager>();
            Error.Check(restartManager != null);
            // Requested before model.Start and not reverted if Start returns false.
            restartManager.StartOnReboot(true);

            // A false result is only logged, and callers get no return value.
            if (model.Start(scriptId, timeId, voltageId) == false)
            {
                Logging.LogError("Error starting autotune");
                Logging.LogError("Script Id: " + scriptId);
                Logging.LogError("Time Id: " + timeId);
                Logging.LogError("Voltage Id: " + voltageId);
            }
        }


        #region Private Methods

        private void OnAutoTuneCompleteEvent()
        {
            // The event is null when nothing has subscribed, so this check avoids invoking a null
            // delegate.
            if (OnAutoTuneComplete != null)
            {
                OnAutoTuneComplete();
            }
        }

        #endregion
    }
}
