#region

using BravaRex.Common;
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
        /// Value lookup table with derived DRAM types
        /// </summary>
        public static IReadOnlyDictionary<byte, DRAMType> DRAMDerivedType { get => __DRAMDerivedType; }

        /// <summary>
        /// Keys match DRAMDeviceType, so a device byte decoded there resolves to a generation here.
        /// Byte 0x0D has no entry, and indexing with it throws KeyNotFoundException. Every
        /// generation before DDR4 maps to DDR, including 0x0F (LPDDR3). The LPDDR4 bytes map to
        /// DDR4, and the LPDDR5 and NVDIMM-P bytes map to DDR5.
        /// </summary>
        private static IReadOnlyDictionary<byte, DRAMType> __DRAMDerivedType = new Dictionary<byte, DRAMType> {
        {0x01, DRAMType.DDR},
        {0x02, DRAMType.DDR},
        {0x03, DRAMType.DDR},
        {0x04, DRAMType.DDR},
        {0x05, DRAMType.DDR},
        {0x06, DRAMType.DDR},
        {0x07, DRAMType.DDR},
        {0x08, DRAMType.DDR},
        {0x09, DRAMType.DDR},
        {0x0A, DRAMType.DDR},
        {0x0B, DRAMType.DDR},
        {0x0C, DRAMType.DDR4},
        {0x0E, DRAMType.DDR4},
        {0x0F, DRAMType.DDR},
        {0x10, DRAMType.DDR4},
        {0x11, DRAMType.DDR4},
        {0x12, DRAMType.DDR5},
        {0x13, DRAMType.DDR5},
        {0x14, DRAMType.DDR5}
    };
    }
}
