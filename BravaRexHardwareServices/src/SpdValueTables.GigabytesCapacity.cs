#region

using System;
using System.Collections.Generic;
using System.Text;

#endregion

namespace BravaRex.HardwareServices

{
    /// <summary>
    /// Container to store the list of various potential value assignments that are related to SPD raw bytes
    /// Type taken from the SPD address translation guide (application note conforming to JEDEC standards)
    /// Values assigned to those sheets are confirmed within JEDEC document or #.#.#.#
    /// </summary>
    public static partial class SpdValueTables
    {
        /// <summary>
        /// Value lookup table with units related to storage capacity according to DDR4 standard
        /// Encoding taken from DDR4.SDRAM.Device.Operation.-.JESD79-4C_Revision_1.33.pdf units of capacity
        /// </summary>
        public static IReadOnlyDictionary<byte, double> GigabytesCapacityDDR4 { get => __GigabytesCapacityDDR4; }

        /// <summary>
        /// gigabytes lookup according to DDR4 JEDEC standards
        /// </summary>
        private static IReadOnlyDictionary<byte, double> __GigabytesCapacityDDR4 = new Dictionary<byte, double>{
            {0b0000, 0.25},
            {0b0001, 0.50},
            {0b0010, 1},
            {0b0011, 2},
            {0b0100, 4},
            {0b0101, 8},
            {0b0110, 16},
            {0b0111, 32},
            {0b1000, 12},
            {0b1001, 24},
        };
    }
}
