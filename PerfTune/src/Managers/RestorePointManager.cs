/*
 * Creates a Windows system restore point by calling the CreateRestorePoint method of the WMI
 * SystemRestore class on the local machine, reporting success as a bool and logging each failure
 * instead of throwing.
 */
using PerfTuneCommon;
using System;
using System.Management;

namespace PerfTune.Managers
{
    public class RestorePointManager : IRestorePointManager
    {
        /// <summary>
        /// Create a windows restore point via WMI
        /// </summary>
        /// <param name="restorePointName">Name to call the restore point</param>
        public bool CreateRestorePoint(string restorePointName)
        {
            try
            {
                // The SystemRestore class lives in the root\default WMI namespace, so the scope
                // and the class path must name that pair.
                ManagementScope managementScope = new ManagementScope(@"\\localhost\root\default");
                ManagementPath managementPath = new ManagementPath("SystemRestore");
                ObjectGetOptions objectGetOptions = new ObjectGetOptions();

                using (ManagementClass managementClass = new ManagementClass(managementScope, managementPath, objectGetOptions))
                {
                    // Fetches an object holding the method's input parameters, which are filled in
                    // by name below before the call.
                    ManagementBaseObject inPara = managementClass.GetMethodParameters("CreateRestorePoint");

                    if (inPara != null)
                    {
                        inPara["Description"] = restorePointName;
                        inPara["RestorePointType"] = 0;     // APPLICATION_INSTALL
                        inPara["EventType"] = 100;	        // BEGIN_SYSTEM_CHANGE
                        ManagementBaseObject outPara = managementClass.InvokeMethod("CreateRestorePoint", inPara, null);
                        // Only a null result counts as failure here; the contents of a returned
                        // object are not inspected.
                        if (outPara == null)
                        {
                            Logging.LogError("Create Restore Point returned null");
                            return false;
                        }
                    }
                    else
                    {
                        Logging.LogError("Getting Method parameters for Restore Point returned null");
                        return false;
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception from building the scope, reading the parameters or invoking the
                // method is logged and turned into false.
                Logging.LogError(e + "Exception occurred creating restore point");
                return false;
            }

            // True once the WMI call has been made; a logged error or exception above returns
            // false instead.
            return true;
        }
    }
}
