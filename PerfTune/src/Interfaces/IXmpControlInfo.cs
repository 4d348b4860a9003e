/*
 * A read-only name, decimal value and XmpControls type for one control.
 */
using BravaRex.Common;

namespace PerfTune
{
    public interface IXmpControlInfo
    {
        string Name { get; }
        decimal Value { get; }
        ControlIdHelper.XmpControls XmpControlType { get; }
    }
}
