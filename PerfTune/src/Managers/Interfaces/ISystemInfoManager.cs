/*
 * Returns a list of ComponentInfo entries for the system's components.
 */
using System.Collections.Generic;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Managers
{
    public interface ISystemInfoManager
    {
        List<ComponentInfo> GetComponents();
    }
}
