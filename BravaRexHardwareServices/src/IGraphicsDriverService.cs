/*
 * Lets consumers subscribe to a single Reset event using standard EventHandler callbacks.
 */
using System;

namespace BravaRex.HardwareServices
{
    public interface IGraphicsDriverService
    {
        event EventHandler Reset;
    }
}
