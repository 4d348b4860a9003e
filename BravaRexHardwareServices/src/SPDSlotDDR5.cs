/*
 * Decodes DDR5 SPD fields from the byte array passed to the base slot, with every offset taken
 * from the constants below. Most properties follow one pattern: check BytesAreValid for the
 * offsets they read, decode, store the result in a backing field and set its Init flag, so later
 * reads return the cached value without touching the bytes again. The flag is set even when the
 * bytes were not valid, so a first read at that point keeps the default from then on. DRAMStepping
 * and XMPRevision are read fresh on every call. Table lookups go through SpdValueTables,
 * manufacturer names through GetManufacturerFromByteIndexes, and the lowest transfer rate through
 * the mega-transfer converter.
 */
using BravaRex.Common;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.HardwareServices
{
    class SPDSlotDDR5 : SPDSlot
    {
        // All of the addresses assume the page is one lower to accommodate 0-indexing.
        private static new IEnumerable<int> SERIAL_NUMBER_BYTES = Enumerable.Range(517, 4);

        private PicosecondsCyclesFieldConverter _picosecondsCyclesConverter
            = new PicosecondsCyclesFieldConverter();

        private NanosecondsCyclesFieldConverter _nanosecondsCyclesConverter
            = new NanosecondsCyclesFieldConverter();

        /// <summary>
        /// MinFrequency uses this to turn a picosecond cycle time into MT/s.
        /// </summary>
        private PicosecondsMegaTransferFieldConverter _frequencyConverter
             = new PicosecondsMegaTransferFieldConverter();

        private SpdVersion _spdVersion = new SpdVersion();
        private bool _spdVersionInit = false;
        private const int SPD_VERSION_BYTE = 1;

        private string _dramTypeName = "";
        private bool _dramTypeNameInit = false;
        private const int DRAM_TYPE_BYTE = 2;

        private DRAMType _dramType = default(DRAMType);
        private bool _dramTypeInit = false;

        private double _sizeGb = 0.0;
        private bool _sizeGbInit = false;
        private const int SIZE_GB_BYTE = 4;

        private string _moduleManufacturer = "Unknown";
        private bool _moduleManufacturerInit = false;
        private const int MODULE_MANUFACTURER_PAGE_BYTE = 512;
        private const int MODULE_MANUFACTURER_INDEX_BYTE = 513;

        private int _weekManufactured = 0;
        private bool _weekManufacturedInit = false;
        private const int WEEK_MANUFACTURED_BYTE = 516;

        private int _yearManufactured = 0;
        private bool _yearManufacturedInit = false;
        private const int YEAR_MANUFACTURED_BYTE = 515;

        private string _serialNumber = "Unknown";
        private bool _serialNumberInit = false;

        private string _partNumber = "Unknown";
        private bool _partNumberInit = false;
        private static IEnumerable<int> PART_NUMBER_BYTES = Enumerable.Range(521, 30);

        private string _dramManufacturer = "Unknown";
        private bool _dramManufacturerInit = false;
        private const int DRAM_MANUFACTURER_PAGE_BYTE = 552;
        private const int DRAM_MANUFACTURER_INDEX_BYTE = 553;

        private const int DRAM_STEPPING_BYTE = 554;

        /// <summary>
        /// Beyond naming the cycle time offsets, the value 20 of MIN_CYCLE_TIME_LSBYTE also seeds
        /// the first CAS latency in SupportedCLValues.
        /// </summary>
        private const int MIN_CYCLE_TIME_LSBYTE = 20;
        private const int MIN_CYCLE_TIME_MSBYTE = 21;
        private int _minFrequency = 0;
        private bool _minFrequencyInit = false;

        /// <summary>
        /// MinFrequency reads these; the converter divides by the cycle time, so the largest cycle
        /// time yields the lowest rate.
        /// </summary>
        private const int MAX_CYCLE_TIME_LSBYTE = 22;
        private const int MAX_CYCLE_TIME_MSBYTE = 23;

        private const int XMP_REVISION_BYTE = 649;

        private List<double> _supportedCLValues = new List<double>();
        private bool _supportedCLValuesInit = false;
        /// <summary>
        /// Five bitmask bytes starting at offset 24, forty flags in all, one per even CAS latency.
        /// </summary>
        private const int SUPPORTED_CL_VALUES_START_BYTE = 24;
        private const int SUPPORTED_CL_VALUES_BYTE_LENGTH = 5;

        private List<IXmpProfile> _xmpProfiles = new List<IXmpProfile>();

        public SPDSlotDDR5(byte slotIndex, byte[] bytes, byte[] bytesValid) : base(slotIndex, bytes, bytesValid)
        {
        }

        public override byte Index { get; internal set; } = 0;

        public override SpdVersion SpdVersion {
            get
            {
                // Major comes from the high nibble and Minor from the low nibble, so a byte of
                // 0x12 reads as Major 1, Minor 2; the field-initialised SpdVersion is replaced
                // only when byte 1 is valid.
                if (!_spdVersionInit && BytesAreValid(SPD_VERSION_BYTE)) {
                    _spdVersion = new SpdVersion();
                    _spdVersion.Major = (_bytes[SPD_VERSION_BYTE] >> 4) & 0xF;
                    _spdVersion.Minor = _bytes[SPD_VERSION_BYTE] & 0xF;
                }
                _spdVersionInit = true;
                return _spdVersion;
            }
        }

        public override string DRAMTypeName {
            get
            {
                // The lookup writes straight into the cached field; a null or empty name is logged
                // as a warning but is still cached and returned.
                if (!_dramTypeNameInit && BytesAreValid(DRAM_TYPE_BYTE)) {
                    SpdValueTables.DRAMDeviceType.TryGetValue(_bytes[DRAM_TYPE_BYTE], out _dramTypeName);
                    if (string.IsNullOrEmpty(_dramTypeName)) {
                        Log.LogWarning($"Byte {_bytes[DRAM_TYPE_BYTE]} got value {_dramTypeName} for DRAMType");
                    }
                }
                _dramTypeNameInit = true;
                return _dramTypeName;
            }
        }

        public override DRAMType DRAMType {
            get
            {
                // Reads the same byte 2 as DRAMTypeName through a separate table, and logs nothing
                // when the byte is not found.
                if (!_dramTypeInit && BytesAreValid(DRAM_TYPE_BYTE)) {
                    SpdValueTables.DRAMDerivedType.TryGetValue(_bytes[DRAM_TYPE_BYTE], out _dramType);
                }
                _dramTypeInit = true;
                return _dramType;
            }
        }

        public override double SizeGb {
            get
            {
                if (!_sizeGbInit && BytesAreValid(SIZE_GB_BYTE)) {
                    // Only the low five bits select the capacity, so 0xE3 and 0x03 both look up
                    // index 3; a result of 0.0 logs a warning.
                    int index = _bytes[SIZE_GB_BYTE] & 0x1F;
                    SpdValueTables.GigabytesCapacityDDR5.TryGetValue((byte)index, out _sizeGb);
                    if (_sizeGb == 0.0) {
                        Log.LogWarning($"Byte {index} got value {_sizeGb} for SizeGB");
                    }
                }
                _sizeGbInit = true;
                return _sizeGb;
            }
        }

        public override string ModuleManufacturer {
            get
            {
                // Both the page and index bytes must be valid before the base helper combines them
                // into a name; otherwise "Unknown" is cached.
                if (!_moduleManufacturerInit && BytesAreValid(
                    new List<int>() { MODULE_MANUFACTURER_INDEX_BYTE, MODULE_MANUFACTURER_PAGE_BYTE }
                )) {
                    _moduleManufacturer = this.GetManufacturerFromByteIndexes(
                        MODULE_MANUFACTURER_PAGE_BYTE, MODULE_MANUFACTURER_INDEX_BYTE
                    );
                }
                _moduleManufacturerInit = true;
                return _moduleManufacturer;
            }
        }

        public override int WeekManufactured {
            get
            {
                // The byte is BCD: the low nibble holds the units and the high nibble the tens, so
                // 0x23 decodes to 3 + 2 * 10 = 23.
                if (!_weekManufacturedInit && BytesAreValid(WEEK_MANUFACTURED_BYTE)) {
                    _weekManufactured = _bytes[WEEK_MANUFACTURED_BYTE] & 0xF;
                    _weekManufactured += ((_bytes[WEEK_MANUFACTURED_BYTE] & 0xF0) >> 4) * 10;
                }
                _weekManufacturedInit = true;
                return _weekManufactured;
            }
        }

        public override int YearManufactured {
            get
            {
                // Same BCD decoding as the week, so 0x21 reads as 21; only two digits are held and
                // no century is added.
                if (!_yearManufacturedInit && BytesAreValid(YEAR_MANUFACTURED_BYTE)) {
                    _yearManufactured = _bytes[YEAR_MANUFACTURED_BYTE] & 0xF;
                    _yearManufactured += ((_bytes[YEAR_MANUFACTURED_BYTE] & 0xF0) >> 4) * 10;
                }
                _yearManufacturedInit = true;
                return _yearManufactured;
            }
        }

        public override string SerialNumber {
            get
            {
                // Each of the four bytes is appended as hex without zero padding, so 0x0A adds "A"
                // while 0xAB adds "AB", and the string can run from four to eight characters.
                if (!_serialNumberInit && BytesAreValid(SERIAL_NUMBER_BYTES)) {
                    _serialNumber = "";
                    foreach (int byteIndex in SERIAL_NUMBER_BYTES) {
                        _serialNumber += string.Format("{0:X}", _bytes[byteIndex]);
                    }
                }
                _serialNumberInit = true;
                return _serialNumber;
            }
        }

        public override string PartNumber {
            get
            {
                // Reads the thirty bytes 521 through 550 and keeps only printable ASCII from 0x20
                // to 0x7E, so spaces survive, while zero and other control bytes are dropped
                // rather than ending the string.
                if (!_partNumberInit && BytesAreValid(PART_NUMBER_BYTES)) {
                    _partNumber = System.Text.Encoding.ASCII.GetString(
                        PART_NUMBER_BYTES.Select(
                            x => _bytes[x]
                        ).Where(
                            x => x >= 0x20 && x <= 0x7e
                        ).ToArray()
                    );
                }
                _partNumberInit = true;
                return _partNumber;

            }
        }

        public override string DRAMManufacturer {
            get
            {
                // As with the module maker, both bytes must be valid or "Unknown" stays cached.
                if (!_dramManufacturerInit && BytesAreValid(
                    new List<int>() { DRAM_MANUFACTURER_INDEX_BYTE, DRAM_MANUFACTURER_PAGE_BYTE }
                )) {
                    _dramManufacturer = this.GetManufacturerFromByteIndexes(
                        DRAM_MANUFACTURER_PAGE_BYTE, DRAM_MANUFACTURER_INDEX_BYTE
                    );
                }
                _dramManufacturerInit = true;
                return _dramManufacturer;
            }
        }

        public override string DRAMStepping { 
         get {
                // Not cached; formats the byte in lowercase hex with a 0x prefix, so 0x1B shows as
                // "0x1b", and shows "---" when the byte is not valid.
                if (BytesAreValid(DRAM_STEPPING_BYTE)) {
                    return $"0x{_bytes[DRAM_STEPPING_BYTE]:x}";
                } else {
                    return "---";
                }
            
            } 
        }

        public override int MinFrequency
        {
            get
            {
                // The converter joins the two bytes little-endian and computes 2,000,000 divided
                // by the result, so a cycle time of 1000 gives 2000; a zero cycle time gives 0
                // instead of a division.
                if (!_minFrequencyInit && BytesAreValid(new List<int>() { MAX_CYCLE_TIME_LSBYTE, MAX_CYCLE_TIME_MSBYTE })) {
                    _minFrequency = _frequencyConverter.PicosecondsToMegaTransfers(
                        _bytes[MAX_CYCLE_TIME_LSBYTE], 
                        _bytes[MAX_CYCLE_TIME_MSBYTE]
                    );
                }
                _minFrequencyInit = true;
                return _minFrequency;
            }
        }

        public override int XMPRevision
        {
            get
            {
                // Not cached; the raw byte is returned as is, with 0 when the byte is not valid.
                int xmpRevision = 0;
                if (BytesAreValid(XMP_REVISION_BYTE)) {
                    xmpRevision = _bytes[XMP_REVISION_BYTE];
                }
                return xmpRevision;
            }
        }

        public override IEnumerable<double> SupportedCLValues
        {
            get
            {
                if (!_supportedCLValuesInit && BytesAreValid(Enumerable.Range(SUPPORTED_CL_VALUES_START_BYTE, SUPPORTED_CL_VALUES_BYTE_LENGTH))) {
                    // A new list replaces the empty default only when all five bytes are valid,
                    // and values are added in ascending order.
                    _supportedCLValues = new List<double>();
                    // Starts at 20 and steps by 2 for every bit, whether it is set or not, going
                    // byte by byte from bit 0. Bit k of byte 24 + i therefore maps to CL 20 + 2 *
                    // (8i + k): byte 24 bit 1 is 22, byte 25 bit 0 is 36, and the last bit is 98.
                    int latencyValue = MIN_CYCLE_TIME_LSBYTE;
                    foreach (int byteIndex in Enumerable.Range(SUPPORTED_CL_VALUES_START_BYTE, SUPPORTED_CL_VALUES_BYTE_LENGTH)) {
                        for (int encodedByteIndex = 0; encodedByteIndex < 8; ++encodedByteIndex) {
                            if (
                                (_bytes[byteIndex] & (1 << encodedByteIndex)) > 0
                            ) {
                                _supportedCLValues.Add((double)latencyValue);
                            }
                            latencyValue += 2;
                        }
                    }
                }
                _supportedCLValuesInit = true;
                return _supportedCLValues;
            }
        }

        public override IEnumerable<IXmpProfile> XmpProfiles { get; internal set; }

    }
}
