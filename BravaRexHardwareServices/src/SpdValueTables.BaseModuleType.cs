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
        /// Value lookup table with base module types
        /// </summary>
        public static IReadOnlyDictionary<byte, string> BaseModuleType { get => __BaseModuleType; }

        /// <summary>
        /// Based Modular Type according to JEDEC Byte 3
        /// </summary>
        private static IReadOnlyDictionary<byte, string> __BaseModuleType = new Dictionary<byte, string> {
        {0x01, "RDIMM" },
        {0x02, "UDIMM" },
        {0x03, "SO-DIMM" },
        {0x04, "LRDIMM" },
        {0x05, "Mini-RDIMM" },
        {0x06, "Mini-UDIMM" },
        {0x08, "72b-SO-RDIMM" },
        {0x09, "72b-SO-UDIMM" },
        {0x0C, "16b-SO-DIMM" },
        {0x0D, "32b-SO-DIMM" },
    };
    }
}
