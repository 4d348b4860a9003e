/*
 * Common base for slot objects that decode one module's SPD image. It keeps the raw byte array and
 * its validity flags as given, without copying, and holds the slot's XMP profile list. It also
 * offers a manufacturer lookup and validity checks that subclasses call before decoding a field,
 * while each decoded property is left abstract for the DRAM-specific subclass.
 */
namespace BravaRex.HardwareServices {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;

    internal abstract class SPDSlot : ISPDSlot, IXMPSlot
    {
        // Direct backing members for ISPDSlot interface
        protected byte[] _bytes;
        protected byte[] _bytesValid;

        public SPDSlot(byte slotIndex, byte[] bytes, byte[] bytesValid)
        {
            _bytes = bytes;
            _bytesValid = bytesValid;
            // XmpProfiles is virtual, so in a subclass that overrides it this assignment goes
            // through the override's setter; every slot starts with an empty, non-null list.
            XmpProfiles = new List<IXmpProfile>();
            Index = slotIndex;
        }

        public virtual IEnumerable<IXmpProfile> XmpProfiles { get; internal set; }

        public virtual Dictionary<uint, string> GetXmpNames()
        {
            // Keyed by profile Index; two profiles with the same Index make ToDictionary throw.
            return XmpProfiles.ToDictionary(x => x.Index, x => x.Name);
        }

        public abstract byte Index { get; internal set; }

        public abstract SpdVersion SpdVersion { get; }

        public abstract string DRAMTypeName { get; }

        public abstract DRAMType DRAMType { get; }

        public abstract double SizeGb { get; }

        public virtual String GetManufacturerFromByteIndexes(int pageByteIndex, int indexByteIndex)
        {
            String moduleManufacturer = "Unknown";

            // Only the low seven bits select the page, so bit 7 is ignored; for example, page byte
            // 0x80 with index byte 0x05 reads ModuleManufacturer[0][5]. A page or index beyond the
            // tables leaves "Unknown". Byte validity is not checked here, so callers check it
            // first.
            int moduleManufacturerPage = (int)_bytes[pageByteIndex] & 0x7f;

            if (moduleManufacturerPage < SpdValueTables.ModuleManufacturer.Count())
            {
                var manufacturerIndex = (int)_bytes[indexByteIndex] & 0x7f;
                var moduleManufacturerPageArray = SpdValueTables.ModuleManufacturer[moduleManufacturerPage];
                if (manufacturerIndex < moduleManufacturerPageArray.Count())
                {
                    moduleManufacturer = moduleManufacturerPageArray[manufacturerIndex];
                }
            }

            return moduleManufacturer;
        }

        public abstract string ModuleManufacturer { get; }

        public abstract int WeekManufactured { get; }

        public abstract int YearManufactured { get; }

        public abstract string SerialNumber { get; }

        public abstract string PartNumber { get; }

        public abstract string DRAMManufacturer { get; }

        public abstract string DRAMStepping { get; }

        public abstract int MinFrequency { get; }

        public abstract int XMPRevision { get; }

        /// <summary>
        /// Gets all supported CL timing values for a profile
        /// </summary>
        public abstract IEnumerable<double> SupportedCLValues { get; }

        public virtual bool BytesAreValid(int b)
        {
            if(_bytesValid[b] == 1)
            {
                return true;
            }
            //This is a completely unexpected error case. Should not happen.
            Log.LogWarning(string.Format("SPD Byte {0} is not valid.", b));
            return false;
        }

        public virtual bool BytesAreValid(IEnumerable<int> bytes)
        {
            // Checks every index instead of stopping at the first bad one, so each invalid byte
            // gets its own warning; an empty sequence returns true.
            bool allBytesValid = true;
            foreach (int b in bytes)
            {
                if (_bytesValid[b] != 1)
                {
                    //This is a completely unexpected error case. Should not happen.
                    Log.LogWarning(string.Format("SPD Byte {0} is not valid.", b));
                }
                allBytesValid &= _bytesValid[b] == 1;
            }
            return allBytesValid;
        }
    }
}
