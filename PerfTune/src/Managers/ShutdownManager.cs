using BravaRex.Common;
using PerfTuneCommon;
using PerfTuneCommon.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace PerfTune.Managers
{
    /// <summary>
    /// This class provides a unified process for shutting down the application
    /// in a controlled manner.
    /// </summary>
    public class ShutdownManager : IShutdownManager
    {
        /// <summary>
        /// A HashSet keeps an item registered twice from being shut down twice.
        /// </summary>
        HashSet<IShutdown> shutdownItems = new HashSet<IShutdown>();

        /// <summary>
        /// Register any object that implement the Ishutdown interface
        /// to be shut down in an orderly manner
        /// </summary>
        /// <param name="item">an object implementing the ISHutdown interface</param>
        public void RegisterForShutdown(IShutdown item)
        {
            shutdownItems.Add(item);
        }

        public void PerformShutdown()
        {
            // The copy lets an item register further items during shutdown without breaking
            // enumeration; set order is not guaranteed, so items must not depend on each other's
            // shutdown order. An exception stops the remaining items.
            shutdownItems.ToList().ForEach(p => p.PerformShutdown());
        }
    }
}
