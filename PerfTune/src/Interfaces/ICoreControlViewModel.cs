/*
 * A read-only view of one per-core tuning control: its id, core index, name, description, allowed
 * values, and its default, active, proposed and current values. Flags report enabled, modified and
 * undervolt-protected state, and PropertyChanged lets bindings refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Intel.Overclocking.SDK.Profile;

namespace PerfTune.Interfaces
{
    public interface ICoreControlViewModel
    {
        TuningValue ActiveValue { get; }
        string ControlId { get; }
        int CoreIndex { get; }
        TuningValue DefaultValue { get; }
        /// <summary>
        /// GlobalEnable is the only settable member here.
        /// </summary>
        bool GlobalEnable { get; set; }
        bool IsEnabled { get; }
        bool IsModified { get; }
        bool IsUndervoltProtected { get; }
        string Name { get; }
        string Description { get; }
        List<TuningValue> PossibleValues { get; }
        event PropertyChangedEventHandler PropertyChanged;
        TuningValue ProposedValue { get; }
        TuningValue Value { get; }
    }
}
