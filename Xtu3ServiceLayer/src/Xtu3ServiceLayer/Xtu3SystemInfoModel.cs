using System.Collections.Generic;
using System.Linq;
using BravaRex.Core.Client;
using BravaRex.Common;
using Intel.Overclocking.SDK.ServiceInfo;
using PerfTuneCommon.Interfaces;
using PerfTuneCommon.DataClasses;

namespace Xtu3ServiceLayer
{
    /// <summary>
    /// Snapshot of system components taken at Initialize; calling it again appends duplicates.
    /// </summary>
    public class Xtu3SystemInfoModel : ISystemInfoModel
    {
		private List<ComponentInfo> componentList = new List<ComponentInfo>();

        public List<ComponentInfo> GetSystemComponents()
        {
            return this.componentList;
        }

        public bool Initialize()
        {
            List<ClientSystemInfoItem> components = IoC.Resolve<IClientLibrary>().GetAvailableSystemInfo();

            foreach(ClientSystemInfoItem component in components)
            {
                this.componentList.Add(Xtu3SystemInfoModel.CreateComponentInfo(component));
            }

            return true;
        }

        /// <summary>
		/// Creates a component info instance from a system info item reported by the service.
		/// </summary>
		/// <param name="item">The system info item to convert.</param>
		/// <returns>The component info data for the item.</returns>
		private static ComponentInfo CreateComponentInfo(ClientSystemInfoItem item)
        {
            var componentInfo = new ComponentInfo();

            componentInfo.Id = item.Id;
            componentInfo.Description = item.Description;
            componentInfo.InstanceId = item.InstanceId;
            componentInfo.Name = item.Name;
            componentInfo.Value = item.Value;
            componentInfo.Category = item.Category;

            return componentInfo;
        }

    }
}
