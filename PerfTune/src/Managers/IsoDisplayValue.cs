using System;

namespace PerfTune.Managers
{
    /// <summary>
    /// Model for UI Manager to display ISO values
    /// </summary>
    public class IsoDisplayValue
    {
        /// <summary>
        /// Tuning Control Id
        /// </summary>
        public String Id { get; set; }

        /// <summary>
        /// Tuning Control Name
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Tuning Control Description
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Tuning Control Old Display Value
        /// </summary>
        public String OldValue { get; set; }

        /// <summary>
        /// Tuning Control New Display Value
        /// </summary>
        public String NewValue { get; set; }
    }
}
