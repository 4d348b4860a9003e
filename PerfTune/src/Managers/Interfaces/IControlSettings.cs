/*
 * Creates and looks up ControlState records keyed by a control id string.
 */
namespace PerfTune.Managers
{
    public interface IControlSettings
    {
        void CreateState(ControlState state);
        ControlState GetState(string controlId);
    }
}
