namespace BctCore.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using Unity;

    /// <summary>
    /// Class to retrieve debug monitor values
    /// </summary>
    public class AcpiMonitoringModel : IAcpiMonitoringModel
    {
        #region fields

        /// <summary>
        /// Replaced only by Initialize and PerformMonitorRead; both swap in a new list rather than
        /// editing it.
        /// </summary>
        private BravaRex.HardwareAccess.IHardwareMonitorDebug acpiDebug;
        /// <summary>
        /// Starts empty, so Monitors yields nothing until Initialize or a read has run.
        /// </summary>
        private List<HardwareMonitorDetail> monitorDetail = new List<HardwareMonitorDetail>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AcpiMonitoringModel"/> class.
        /// </summary>
        /// <param name="acpiMonitoring">The acpi monitoring to use</param>
        public AcpiMonitoringModel([Dependency("Acpi")] BravaRex.HardwareAccess.IHardwareMonitorDebug acpiMonitoring)
        {
            Contract.Assert(acpiMonitoring != null, "ACPI Hardware Monitor Debug interface must not be null");
            this.acpiDebug = acpiMonitoring;
        }

        #region IAcpiMonitoringModel Members

        /// <summary>
        /// Gets the sampling rate of the device
        /// </summary>
        public TimeSpan SamplingPeriod
        {
            get { return this.acpiDebug.SamplingPeriod; }
        }

        /// <summary>
        /// Gets the available monitor values
        /// </summary>
        public IEnumerable<MonitorItem> Monitors
        {
            get 
            {
                // Deferred query: it is evaluated against whatever list monitorDetail holds when
                // the caller enumerates, not when the property is read.
                var data = from v in this.monitorDetail select new MonitorItem()
                {
                    Type = BctCore.Models.AcpiMonitoringModel.GetMonitorType(v.Id),
                    MonitorId = BctCore.Models.AcpiMonitoringModel.GetMonitorId(v.Id),
                    MonitorName = BravaRex.Common.MonitorIdHelper.MonitorIdToMonitorName(v.Id),
                    HardwareValue = (uint)v.HardwareValue,
                    Value = v.Value,
                };

                return data;
            }
        }

        /// <summary>
        /// Performs the required initialization to use the acpi access
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Takes the details as they are at construction; call PerformMonitorRead to get fresh
            // values.
            this.monitorDetail = this.acpiDebug.MonitorDetails.ToList();
        }

        #endregion

        /// <summary>
        /// Performs a monitor read of the available monitor controls
        /// </summary>
        public void PerformMonitorRead()
        {
            this.monitorDetail = this.acpiDebug.PerformRead().ToList();
        }

        /// <summary>
        /// Gets the monitor Id from the control Id
        /// </summary>
        /// <param name="controlId">The control Id</param>
        /// <returns>The monitor Id</returns>
        private static uint GetMonitorId(uint controlId)
        {
            // The low 24 bits hold the monitor number; for example 0xA2000013 gives 0x13.
            return 0x00FFFFFF & controlId;
        }

        /// <summary>
        /// Gets the monitor type from the control Id
        /// </summary>
        /// <param name="controlId">The control Id</param>
        /// <returns>The monitor type</returns>
        private static MonitorType GetMonitorType(uint controlId)
        {
            // The top byte selects the monitor type; for example 0xA4000002 masks to 0xA4000000,
            // which maps to Fan.
            uint value = controlId & 0xFF000000;
            switch (value)
            {
                case 0xA1000000: return MonitorType.Thermal;
                case 0xA2000000: return MonitorType.Voltage;
                case 0xA4000000: return MonitorType.Fan;
                // Any other top byte, including zero, is reported as Unknown rather than throwing.
                default: return MonitorType.Unknown;
            }
        }
    }
}
