/*
 * Resolves the system information model, initializes it and reads its component list once in the
 * constructor; GetComponents then returns that same list on every call without asking the model
 * again.
 */
using BravaRex.Common;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using System.Collections.Generic;

namespace PerfTune.Managers
{
    public class SystemInfoManager : ISystemInfoManager
    {
        public SystemInfoManager()
        {
            this.systemInfo = IoC.Resolve<ISystemInfoModel>();
            this.systemInfo.Initialize();
            this.systemComponents = systemInfo.GetSystemComponents();
        }       


        public List<ComponentInfo> GetComponents()
        {            
            return this.systemComponents;
        }

        ISystemInfoModel systemInfo;
        List<ComponentInfo> systemComponents;        
    }
}
