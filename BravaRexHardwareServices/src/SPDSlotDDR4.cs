/*
 * Decodes a DDR4 SPD image into the slot properties. Each property reads fixed byte offsets,
 * checks them against the validity flags and converts them through lookup tables, nibble
 * arithmetic or the timebase converters. Most properties compute once on first access and cache
 * the result behind an init flag. That flag is set even when the bytes were invalid, so a default
 * value stays cached and the warning is logged only once. DRAMStepping and XMPRevision are
 * recomputed and revalidated on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    internal class SPDSlotDDR4 : SPDSlot
    {
        /// <summary>
        /// Each init flag pairs with a cached backing field further down; once the flag is true,
        /// the getter returns that field without reading the bytes again.
        /// </summary>
        private bool _spdVersionInit = false;
        private const  int SPD_VERSION_BYTE = 1;
        private bool _dramTypeNameInit = false;
        private const  int DRAM_TYPE_BYTE = 2;
        private bool _dramTypeInit = false;
        private bool _sizeGbInit = false;
        private const int SIZE_GB_BYTE = 4;
        private bool _moduleManufacturerInit = false;
        private const int MODULE_MANUFACTURER_PAGE_BYTE = 320;      // "Module Manufacturer ID Lowest Byte" tells us what page (128 byte chunk) the id code is in
        private const int MODULE_MANUFACTURER_INDEX_BYTE = 321;     // "Module Manufacturer ID Second Byte" tells us what number code we get out of the page
        private bool _weekManufacturedInit = false;
        private const int WEEK_MANUFACTURED_BYTE = 324;
        private bool _yearManufacturedInit = false;
        private const int YEAR_MANUFACTURED_BYTE = 323;
        private bool _serialNumberInit = false;
        private bool _partNumberInit = false;
        private bool _dramManufacturerInit = false;
        private const int DRAM_MANUFACTURER_PAGE_BYTE = 350;        // "DRAM Manufacturer ID Code Lowest Byte" tells us what page (128 byte chunk) the id code is in
        private const int DRAM_MANUFACTURER_INDEX_BYTE = 351;       // "DRAM Manufacturer ID Code Second Byte" tells us what number code we get out of the page
        private const int DRAM_STEPPING_BYTE = 352;                 // Defined by the DRAM manufacturer
        private const int MIN_CYCLE_TIME_BYTE = 18;
        private const int MIN_CYCLE_TIME_FINE_BYTE = 125;
        private int _minFrequency;
        private bool _minFrequencyInit = false;
        private const int MAX_CYCLE_TIME_BYTE = 19;
        private const int MAX_CYCLE_TIME_FINE_BYTE = 124;
        private const int XMP_REVISION_BYTE = 387;
        private List<double> _supportedCLValues;
        private bool _supportedCLValuesInit = false;
        private const int SUPPORTED_CL_VALUES_START_BYTE = 20;
        private const int SUPPORTED_CL_VALUES_BYTE_LENGTH = 4;
        private const int SUPPORTED_CL_VALUES_LOW_RANGE_START = 7;
        private const int SUPPORTED_CL_VALUES_HIGH_RANGE_START = 23;

        /// <summary>
        /// Medium and fine timebase handed to both converters; MinFrequency passes a coarse and a
        /// fine cycle-time byte to the frequency converter built on them.
        /// </summary>
        private const decimal MTB = 0.125m;
        private const decimal FTB = 0.001m;

        /// <summary>
        /// Offsets 325 to 328, four bytes.
        /// </summary>
        private static IEnumerable<int> SERIAL_NUMBER_BYTES = Enumerable.Range(325, 4);

        /// <summary>
        /// Offsets 329 to 348, twenty bytes.
        /// </summary>
        private static IEnumerable<int> PART_NUMBER_BYTES = Enumerable.Range(329, 20);

        private TimebaseCyclesFieldConverter _cyclesConverter = new TimebaseCyclesFieldConverter(MTB, FTB);
        private TimebaseFrequencyFieldConverter _frequencyConverter = new TimebaseFrequencyFieldConverter(MTB, FTB);

        // Direct backing members for ISPDSlot interface
        private SpdVersion _spdVersion = new SpdVersion();
        private string _dramTypeName = ""; // empty string tells us we don't have a result yet.
        private DRAMType _dramType = DRAMType.Unknown;
        private double _sizeGb = 0.0;
        private string _moduleManufacturer = "Unknown";
        private int _weekManufactured = 0;
        private int _yearManufactured = 0;
        private string _serialNumber = "Unknown";
        private string _partNumber = "Unknown";
        private string _dramManufacturer = "Unknown";
        private List<IXmpProfile> _xmpProfiles = new List<IXmpProfile>();

        /// <summary>
        /// The base constructor stores the shared arrays and sets XmpProfiles through this class's
        /// override.
        /// </summary>
        public SPDSlotDDR4(byte slotIndex, byte[] bytes, byte[] bytesValid) : base(slotIndex, bytes, bytesValid) { }

        public override byte Index { get; internal set; }

        public override SpdVersion SpdVersion
        {
            get
            {
                if (!_spdVersionInit)
                {
                    if(BytesAreValid(SPD_VERSION_BYTE))
                    {
                        _spdVersion = new SpdVersion();
                        // The upper nibble is the major number and the lower nibble the minor; for
                        // example, 0x11 gives 1.1. An invalid byte leaves a default SpdVersion.
                        _spdVersion.Major = (_bytes[SPD_VERSION_BYTE] & 0xf0) >> 4;
                        _spdVersion.Minor = (_bytes[SPD_VERSION_BYTE] & 0x0f);
                    }
                    else
                    {
                        _spdVersion = new SpdVersion();
                    }
                }
                _spdVersionInit = true;
                return _spdVersion;
            }
        }

        public override string DRAMTypeName
        {
            get
            {
                if (!_dramTypeNameInit)
                {
                    //get the dram device type from spd byte 2
                    if(BytesAreValid(DRAM_TYPE_BYTE))
                    {
                        string DRAMDevice;
                        // A value missing from the table leaves DRAMDevice null; the warning is
                        // logged, and null, not an empty string, is then cached as the name.
                        SpdValueTables.DRAMDeviceType.TryGetValue(_bytes[DRAM_TYPE_BYTE], out DRAMDevice);
                        if (String.IsNullOrEmpty(DRAMDevice))
                        {
                            Log.LogWarning(string.Format("Byte {0} got value {1} for DRAMType", _bytes[DRAM_TYPE_BYTE], DRAMDevice));
                        }
                        _dramTypeName = DRAMDevice;
                    }
                    else
                    {
                        _dramTypeName = "";
                    }
                }
                _dramTypeNameInit = true;
                return _dramTypeName;
            }
        }

        public override DRAMType DRAMType
        {
            get
            {
                if (!_dramTypeInit)
                {
                    //get the dram device type from spd byte 2
                    if(BytesAreValid(DRAM_TYPE_BYTE))
                    {
                        DRAMType dramDevice;
                        // A table miss leaves the enum's default value; only an invalid byte sets
                        // Unknown explicitly.
                        SpdValueTables.DRAMDerivedType.TryGetValue(_bytes[DRAM_TYPE_BYTE], out dramDevice);
                        _dramType = dramDevice;
                    }
                    else
                    {
                        _dramType = DRAMType.Unknown;
                    }
                }
                _dramTypeInit = true;
                return _dramType;
            }
        }

        public override double SizeGb
        {
            get
            {
                if(!_sizeGbInit)
                {
                    if(BytesAreValid(SIZE_GB_BYTE))
                    {
                        // Only the low nibble of byte 4 indexes the DDR4 capacity table; for
                        // example, 0x85 looks up 5. A missing entry gives 0.0 and a warning.
                        int dramDensity = (_bytes[SIZE_GB_BYTE] & 0x0F);
                        Double size;
                        SpdValueTables.GigabytesCapacityDDR4.TryGetValue((byte)dramDensity, out size);
                        if (size == 0.0)
                        {
                            Log.LogWarning(string.Format("Byte {0} got value {1} for SizeGB", dramDensity, size));
                        }
                        _sizeGb = size;
                    }
                    else
                    {
                        _sizeGb = 0.0;
                    }
                }
                _sizeGbInit = true;
                return _sizeGb;
            }
        }

        public override String ModuleManufacturer
        {
            get
            {
                if (!_moduleManufacturerInit)
                {
                    // Both ID bytes must be valid; otherwise the name stays "Unknown".
                    if(BytesAreValid(new List<int>() { MODULE_MANUFACTURER_INDEX_BYTE, MODULE_MANUFACTURER_PAGE_BYTE }))
                    {
                        _moduleManufacturer = GetManufacturerFromByteIndexes(MODULE_MANUFACTURER_PAGE_BYTE, MODULE_MANUFACTURER_INDEX_BYTE);
                    }
                }
                _moduleManufacturerInit = true;
                return _moduleManufacturer;
            }
        }

        public override int WeekManufactured
        {
            get
            {
                if (!_weekManufacturedInit)
                {
                    if(BytesAreValid(WEEK_MANUFACTURED_BYTE))
                    {
                        // The byte holds two BCD digits; for example, 0x23 gives 3 + 2 * 10 = 23.
                        _weekManufactured = (_bytes[WEEK_MANUFACTURED_BYTE] & 0x0f);
                        _weekManufactured += ((_bytes[WEEK_MANUFACTURED_BYTE] & 0xf0) >> 4) * 10;
                    }
                    else
                    {
                        _weekManufactured = 0;
                    }
                }
                _weekManufacturedInit = true;
                return _weekManufactured;
            }
        }

        public override int YearManufactured
        {
            get
            {
                if (!_yearManufacturedInit)
                {
                    if(BytesAreValid(YEAR_MANUFACTURED_BYTE))
                    {
                        // Same BCD decoding as the week, giving a two-digit year; for example,
                        // 0x21 gives 21.
                        _yearManufactured = (_bytes[YEAR_MANUFACTURED_BYTE] & 0x0f);
                        _yearManufactured += ((_bytes[YEAR_MANUFACTURED_BYTE] & 0xf0) >> 4) * 10;
                    }
                    else
                    {
                        _yearManufactured = 0;
                    }
                }
                _yearManufacturedInit = true;
                return _yearManufactured;
            }
        }

        public override string SerialNumber
        {
            get
            {
                if (!_serialNumberInit)
                {
                    if(BytesAreValid(SERIAL_NUMBER_BYTES))
                    {
                        _serialNumber = "";
                        // Each byte is appended as hex without zero padding, so bytes 0x12, 0x05,
                        // 0xAB and 0x00 give "125AB0". If any serial byte is invalid, the value
                        // stays "Unknown".
                        foreach (int b in SERIAL_NUMBER_BYTES)
                        {
                            //in DDR4 each byte is treated the same so there is no concatenation or shifting needed. 
                            _serialNumber += string.Format("{0:X}", _bytes[b]);
                        }
                    }
                }
                _serialNumberInit = true;
                return _serialNumber;
            }
        }

        public override string PartNumber
        {
            get
            {
                if (!_partNumberInit)
                {
                    // If any of the twenty bytes is invalid, the part number stays "Unknown".
                    // Otherwise bytes outside printable ASCII 32 to 126 are dropped rather than
                    // replaced, while spaces are kept, so padding spaces remain in the result.
                    if(BytesAreValid(PART_NUMBER_BYTES))
                    {
                        //Check to see if bytes are within the bounds of decimal for an ASCII code and concatenate
                        _partNumber = Encoding.ASCII.GetString(
                                                                    PART_NUMBER_BYTES.Select(x => _bytes[x])
                                                                                     .Where(x => x >= 32 && x <= 126)
                                                                                     .ToArray()
                                                              );
                    }
                }
                _partNumberInit = true;
                return _partNumber;
            }
        }

        public override String DRAMManufacturer
        {
            get
            {
                if (!_dramManufacturerInit)
                {
                    // Same page-and-index lookup as the module manufacturer, using bytes 350 and
                    // 351; the name stays "Unknown" if either byte is invalid.
                    if(BytesAreValid(new List<int>() { DRAM_MANUFACTURER_INDEX_BYTE, DRAM_MANUFACTURER_PAGE_BYTE }))
                    {
                        _dramManufacturer = GetManufacturerFromByteIndexes(DRAM_MANUFACTURER_PAGE_BYTE, DRAM_MANUFACTURER_INDEX_BYTE);
                    }
                }
                _dramManufacturerInit = true;
                return _dramManufacturer;
            }
        }

        public override String DRAMStepping
        {
            get
            {
                // Not cached: each read rechecks byte 352 and logs a warning again when it is
                // invalid. For example, 0x0B gives "0xb", and an invalid byte gives "---".
                if(BytesAreValid(DRAM_STEPPING_BYTE))
                {
                    return string.Format("0x{0:x}", _bytes[DRAM_STEPPING_BYTE]);
                }
                return "---";
            }
        }

        public override int MinFrequency
        {
            get
            {
                if (!_minFrequencyInit)
                {
                    // Uses the maximum cycle time bytes, since the longest cycle gives the lowest
                    // rate. The converter result is truncated to int, and an invalid byte caches
                    // 0.
                    if(BytesAreValid(new List<int>() { MAX_CYCLE_TIME_BYTE, MAX_CYCLE_TIME_FINE_BYTE }))
                    {
                        _minFrequency = (int)_frequencyConverter.TimebaseToMegaTransfer(_bytes[MAX_CYCLE_TIME_BYTE], _bytes[MAX_CYCLE_TIME_FINE_BYTE]);
                    }
                    else
                    {
                        _minFrequency = 0;
                    }

                }
                _minFrequencyInit = true;
                return _minFrequency;
            }
        }

        public override int XMPRevision
        {
            get
            {
                // Raw byte 387 with no decoding; 0 when invalid, and rechecked on every read.
                int xmpRev = 0;
                if (BytesAreValid(XMP_REVISION_BYTE))
                {
                    xmpRev = _bytes[XMP_REVISION_BYTE];
                }
                return xmpRev;
            }
        }

        public override IEnumerable<double> SupportedCLValues
        {
            get
            {
                if (!_supportedCLValuesInit)
                {
                    // If any of bytes 20 to 23 is invalid, no list is created, and null is cached
                    // and returned.
                    if(BytesAreValid(Enumerable.Range(SUPPORTED_CL_VALUES_START_BYTE, SUPPORTED_CL_VALUES_BYTE_LENGTH)))
                    {
                        int offset;
                        //bit 31 of this value tells us the range of supported CL values.
                        int highOrLow = ((_bytes[SUPPORTED_CL_VALUES_HIGH_RANGE_START] >> 7) & 1);
                        if (highOrLow == 1)
                        {
                            offset = SUPPORTED_CL_VALUES_HIGH_RANGE_START;
                        }
                        else
                        {
                            offset = SUPPORTED_CL_VALUES_LOW_RANGE_START;
                        }

                        _supportedCLValues = new List<double>();
                        // Example: with bit 31 clear and byte 20 = 0x05, bits 0 and 2 give CL 7
                        // and 9; with bit 31 set, the same byte gives CL 23 and 25. Values are
                        // stored as doubles.
                        int clOffset = 0;
                        //take the 4 bytes starting at SUPPORTED_CL_VALUES_START_BYTE
                        //Each bit is a supported value
                        foreach (int i in Enumerable.Range(SUPPORTED_CL_VALUES_START_BYTE, SUPPORTED_CL_VALUES_BYTE_LENGTH))
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                if ((_bytes[i] & (1 << j)) > 0 && clOffset < 31)
                                {
                                    // clOffset counts all 32 bits, so bit j of byte i maps to CL
                                    // base + (i-20)*8 + j. Bit 31 is the range flag read
                                    // above, not a CL.
                                    _supportedCLValues.Add(offset + clOffset);
                                }
                                clOffset++;
                            }
                        }
                    }
                }
                _supportedCLValuesInit = true;
                return _supportedCLValues;
            }
        }

        /// <summary>
        /// Auto-property with its own storage; the base constructor's assignment lands here, so the
        /// getter starts with an empty list.
        /// </summary>
        public override IEnumerable<IXmpProfile> XmpProfiles { get; internal set; }
    }
}
