#region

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
        /// Value lookup table with exhaustive list of DRAM types
        /// </summary>
        public static IReadOnlyDictionary<byte, string> DRAMDeviceType { get => __DRAMDeviceType; }

        /// <summary>
        /// DDR Type lookup according to SPD Byte 0x02
        /// </summary>
        private static IReadOnlyDictionary<byte, string> __DRAMDeviceType = new Dictionary<byte, string> {
        {0x01, "Fast Page Mode"},
        {0x02, "EDO"},
        {0x03, "Pipelined Nibble"},
        {0x04, "SDRAM"},
        {0x05, "ROM"},
        {0x06, "DDR SGRAM"},
        {0x07, "DDR SDRAM"},
        {0x08, "DDR2 SDRAM"},
        {0x09, "DDR2 SDRAM FB-DIMM"},
        {0x0A, "DDR2 SDRAM FB-DIMM PROBE"},
        {0x0B, "DDR3 SDRAM"},
        {0x0C, "DDR4 SDRAM"},
        {0x0E, "DDR4E SDRAM"},
        {0x0F, "LPDDR3 SDRAM"},
        {0x10, "LPDDR4 SDRAM"},
        {0x11, "LPDDR4X SDRAM"},
        {0x12, "DDR5 SDRAM"},
        {0x13, "LPDDR5 SDRAM"},
        {0x14, "DDR5 NVDIMM-P"},
    };
    }
}
