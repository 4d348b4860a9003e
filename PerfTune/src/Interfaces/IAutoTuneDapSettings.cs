/*
 * Exposes one list of string ids through a read-only property.
 */
using System.Collections.Generic;

namespace PerfTune
{
    public interface IAutoTuneDapSettings
    {
        List<string> Ids { get; }
    }
}
