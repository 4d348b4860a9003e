/*
 * Contract that each validator implements; true means the control passed.
 */
using BravaRex.Common;


namespace ControlValidation
{
    public interface IControlValidator
    {
        bool ValidateControl(TuningControlData control);        
    }
}
