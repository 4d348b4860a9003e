/*
 * Defines a WCF service contract through which clients read utility flags, profile levels and the
 * current CPU frequency, and set the selected profile level.
 */
using System.ServiceModel;

namespace BravaRex.Core
{
    [ServiceContract]
    public interface IEvritraUtilConfig
    {
        [OperationContract]
        bool GetWatchdogRecoveryFlag();
        [OperationContract]
        bool GetEvritraUtilitySupported();
        [OperationContract]
        bool GetOverclockingEnabled();
        [OperationContract]
        int GetMaximumProfileLevel();
        [OperationContract]
        int GetSelectedProfileLevel();
        /// <summary>
        /// The only operation that takes an argument and returns nothing; every other one returns a
        /// bool, int or decimal.
        /// </summary>
        [OperationContract]
        void SetSelectedProfileLevel(int profileLevel);
        [OperationContract]
        decimal GetCurrentCpuFrequency();
    }
}
