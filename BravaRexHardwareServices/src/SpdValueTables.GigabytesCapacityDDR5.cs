#region

using System;
using System.Collections.Generic;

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
        /// Value lookup table with units related to storage capacity according to DDR5 standard
        /// https://www.jedec.org/sites/default/files/docs/JESD21-C_Release25.0.pdf
        /// </summary>
        public static IReadOnlyDictionary<byte, double> GigabytesCapacityDDR5 { get => __GigabytesCapacityDDR5; }

        /// <summary>
        /// gigabytes lookup according to DDR5 JEDEC standards
        /// </summary>
        private static IReadOnlyDictionary<byte, double> __GigabytesCapacityDDR5 = new Dictionary<byte, double>{
            {0b0000, 0},
            {0b0001, 4},
            {0b0010, 8},
            {0b0011, 12},
            {0b0100, 16},
            {0b0101, 24},
            {0b0110, 32},
            {0b0111, 48},
            {0b1000, 64},
        };
    }
}
