/*
 * The speed optimizer contract: check support, read suggested XtuTuningProposal values for an
 * IsoType, turn the optimizer on or off, and report the SPEED_OPTIMIZER_RESULT. Companion lists
 * give display values from before tuning, the proposed values and the active values.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;
using PerfTuneCommon.DataClasses;
using static IntelOverclockingSDK.Common.Constants;

namespace PerfTune.Managers
{
    public interface INoviceTuningManager
    {
        bool CheckIsoWarning();
        bool CheckOCSupported(string capability);
        bool CheckSpeedOptimizerSupported();
        bool CheckSpeedOptimizerSupported(IsoType isoType);
        List<TuningItemDataDisplay> GetActiveValuesFromIsoControls();
        List<TuningItemDataDisplay> GetIsoTuningValues(List<XtuTuningProposal> proposals);
        TuningControl GetNoviceControl(string contolID);
        List<TuningItemDataDisplay> GetPreIsoTuningValues();
        /// <summary>
        /// GetSpeedOptimizerValues and UpdateIsoTuningIds default isoType to IsoType.Current;
        /// CheckSpeedOptimizerSupported also has an overload that takes no type.
        /// </summary>
        List<XtuTuningProposal> GetSpeedOptimizerValues(IsoType isoType = IsoType.Current);
        bool IsIsoApproved { get; }
        SPEED_OPTIMIZER_RESULT IsSystemOptimized();
        List<TuningControl> IsoTuningControls { get; }
        event EventHandler OnIsoActivation;
        event EventHandler OnIsoDeactivation;
        /// <summary>
        /// ReportTelemetry takes a result, an on/off flag and a source string.
        /// </summary>
        void ReportTelemetry(SPEED_OPTIMIZER_RESULT result, bool turnOn, string source);
        SPEED_OPTIMIZER_RESULT TurnOffSpeedOptimizer();
        SPEED_OPTIMIZER_RESULT TurnOnSpeedOptimizer(IsoType isoType);
        void UpdateIsoTuningIds(IsoType isoType = IsoType.Current);
    }
}
