namespace BctCore.DataStructures
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    ///  A record used for reporting ACPI realtime control values
    /// </summary>
    public class AcpiRealtimeControl
    {
        /// <summary>
        /// Initializes a new instance of the AcpiRealtimeControl class.
        /// </summary>
        public AcpiRealtimeControl()
        {
            // Created here so that callers can add values without a null check.
            this.PossibleValues = new List<decimal>();
        }

        /// <summary>
        /// Gets or sets the ID
        /// </summary>
        public UInt32 Id { get; set; }

        /// <summary>
        /// Gets or sets the active value
        /// </summary>
        public decimal ActiveValue { get; set; }

        /// <summary>
        /// Gets or sets the supported values
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Not an issue")]
        public List<decimal> PossibleValues { get; set; }
    }
}
