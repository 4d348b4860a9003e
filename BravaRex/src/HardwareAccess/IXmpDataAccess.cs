/*
 * Read-only contract exposing the control values of two XMP profiles.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public interface IXmpDataAccess
    {
        IEnumerable<XmpControlData> Profile1Values { get; }
        IEnumerable<XmpControlData> Profile2Values { get; }
    }
}
