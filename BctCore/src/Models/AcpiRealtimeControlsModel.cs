namespace BctCore.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Handles controls for realtime controls
    /// </summary>
    public class AcpiRealtimeControlsModel : IAcpiRealtimeControlsModel
    {
        #region Fields

        private IHardwareAccessDevice acpiRealtimeDevice;

        private IAcpiHardwareService acpiHardwareService;

        #endregion 

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the AcpiRealtimeControlsModel class.
        /// </summary>
        /// <param name="acpiDevice"> The current acpi device to use</param>
        /// <param name="acpiHardwareService">The acpi hardware service used for reads</param>
        public AcpiRealtimeControlsModel([Dependency("Acpi")] IHardwareAccessDevice acpiDevice, IAcpiHardwareService acpiHardwareService)
        {
            this.acpiRealtimeDevice = acpiDevice;
            this.acpiHardwareService = acpiHardwareService;
            this.Controls = new List<AcpiRealtimeControl>();
        }

        #endregion

        #region Properties
       
        /// <summary>
        /// A collection of the controls
        /// </summary>
        public List<AcpiRealtimeControl> Controls
        {
            get;
            private set;
        }

        #endregion

        #region Public Members
        /// <summary>
        /// Refreshes the current value.  Should be called before a turbo change is applied or reverted to the control
        /// </summary>
        /// <param name="id">The id to refresh the value for</param>
        /// <returns>The new control value</returns>
        public uint RefreshValue(uint id)
        {
            Log.LogInformation("Refresh Value for Realtime device called for id {0}", ControlIdHelper.ControlIdToString(id));

            uint opResult;
            byte[] readResult = this.acpiHardwareService.Read(id, out opResult);
            // A nonzero status or a null buffer is treated as failure; the read buffer is not
            // parsed in either case.
            if (opResult != 0 || readResult == null)
            {
                throw new InvalidOperationException(
                    string.Format("Failed to ACPI read control {0}", ControlIdHelper.ControlIdToString(id)));
            }

            // Only the current value is taken from the parsed setting; the other fields of the
            // read are dropped.
            return AcpiHardwareSerialization.FromReadBiosSetting(readResult).CurrentValue;
        }

        /// <summary>
        /// Applies a change to the current value
        /// </summary>
        /// <param name="id">The id to apply the write to</param>
        /// <param name="value">The new value</param>
        /// <returns>Whether the write succeeded</returns>
        public bool ApplyChange(uint id, decimal value)
        {
            // Every write result other than Success, whatever its kind, is reported as false.
            var changeResult = this.acpiRealtimeDevice.Write(id, value);

            if (changeResult == WriteResult.Success)
            {
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Performs any required initialization
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // The control list is built once; calling Initialize again would append a second copy
            // of each control.
            var controls = this.acpiRealtimeDevice.TuningControls;

            // A null list leaves Controls empty instead of failing injection.
            if(controls == null)
            {
                Log.LogError("Tuning controls on realtime acpi device were null");
                return;
            }

            foreach (var control in controls)
            {
                AcpiRealtimeControl newControl = new AcpiRealtimeControl
                {
                    Id = control.ControlId,
                    ActiveValue = control.Active
                };

                // A control without supported values keeps the empty list made by the
                // AcpiRealtimeControl constructor.
                if (control.SupportedValues != null)
                {
                    var supportedValues = control.SupportedValues.ToList();
                    supportedValues.ForEach((p) =>
                        {
                            newControl.PossibleValues.Add(p);
                        });
                }

                this.Controls.Add(newControl);
            }

        }
    }
}
