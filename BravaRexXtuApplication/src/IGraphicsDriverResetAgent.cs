using System;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Contract for announcing when the graphics controls must be reset.
    /// </summary>
    public interface IGraphicsDriverResetAgent
    {
        // The event to fire whenever the Graphics Controls need to be reset
        event EventHandler GraphicsControlsReset;
    }
}
