using System.Collections.Generic;
using Common = BravaRex.Common;

namespace BravaRex.HardwareServices
{
    public static class SpdConstants
    {
        /// <summary>
        /// Limits used to bound SPD reads and XMP writes; a single XMP write carries at most
        /// MAX_XMP_WRITE_BYTES bytes.
        /// </summary>
        public const int MAX_SPD_BYTES = 1024;
        public const int MAX_PROFILE_BYTES_DDR5 = 64;
        public const int MAX_PROFILES_DDR5 = 5;
        /// <summary>
        /// Profiles below index 3 of the five DDR5 profiles are not treated as editable.
        /// </summary>
        public const int INDEX_OF_FIRST_EDITABLE_PROFILE_DDR5 = 3;
        public const int MAX_XMP_WRITE_BYTES = 2;
        /// <summary>
        /// Sentinel for a missing voltage; int.MaxValue cannot be a real reading.
        /// </summary>
        public const int UNDEFINED_VOLTAGE = int.MaxValue;
    }

    public interface ISPDService
    {
        void Initialize();

        IEnumerable<Common.ISPDSlot> Slots { get; }
        
        IEnumerable<Common.IXMPSlot> XmpSlots { get; }

        bool WriteXmp(uint slotIndex, uint profileIndex, IEnumerable<byte> bytes);
    }

    /// <summary>
    /// Structure used to convert bytes from IPF to a friendlier format.
    /// </summary>
    public struct SpdReadBytesOutput
    {
        public bool IsSuccessful;
        public byte[] Bytes;
    }

    public struct XmpProfileWriteInput 
    {
        public byte ProfileNumber;
        public byte[] Bytes;    
    }

    /// <summary>
    /// Structure used to convert bytes from IPF to a friendlier format.
    /// </summary>
    public struct MemoryModuleInformationOutput
    {
        public bool IsSuccessful;
        /// <summary>
        /// Bit mask of the memory slots that are enabled, one bit per slot.
        /// </summary>
        public byte EnabledMask;
        public bool IsWriteEnabled;
        public Common.DRAMType DRAMType;
    }
}
