namespace BctCore.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using BctCore.DataStructures;
    using BctCore.Interfaces;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;

    /// <summary>
    /// Implementation of parameters for icc controls in bct
    /// </summary>
    public class IccControlsModel : IIccControlsModel
    {
        #region Fields

        private IIccTuningAccess tuningAccess;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="IccControlsModel"/> class.
        /// </summary>
        /// <param name="tuningAccess">The access class to read and write the frequency values for each control</param>
        public IccControlsModel(IIccTuningAccess tuningAccess)
        {
            // The clock properties and writes depend on this access, so a null is rejected here.
            Contract.Assert(tuningAccess != null, "Provided tuningAccess must not be null");
            this.tuningAccess = tuningAccess;
        }

        /// <summary>
        /// Gets the list of frequency driven controls available
        /// </summary>
        public IEnumerable<IccClockItem> ClockItems
        {
            get
            {
                // Deferred query: supported clocks are read again on each enumeration and can
                // change between two passes.
                var iccControlItems = from v in this.tuningAccess.SupportedClocks
                                      select new IccClockItem()
                                      {
                                          ControlId = v.ControlId,
                                          IccClockId = v.IccClockId,
                                          CurrentValue = v.CurrentValue,
                                          CurrentClockValue = v.CurrentClockValue,
                                          BootValue = v.BootValue,
                                          BootClockValue = v.BootClockValue,
                                          MatchFrequencies = from t in v.SupportedFrequencies
                                                             select new IccFrequencyMappingItem()
                                                             {
                                                                 DisplayValue = t.DisplayFrequency,
                                                                 WriteFrequency = t.WriteFrequency,
                                                                 MatchFrequencies = t.MatchFrequencies.ToList()
                                                             }
                                      };
                
              return iccControlItems;
            }
        }

        #region IIccControlsModel Members

        /// <summary>
        /// Applies the frequency desired to the related control
        /// </summary>
        /// <param name="controlId">The associated control ID</param>
        /// <param name="value">The frequency</param>
        /// <returns>Returns true when the process runs normally and false otherwise</returns>
        public bool Write(uint controlId, decimal value)
        {
            // Returns the access result directly; nothing is cached here, so ClockItems reflects
            // any change on its next enumeration.
            return this.tuningAccess.WriteClock(controlId, value);
        }
        #endregion
    }
}
