/*
 * Reads the SPD contents of each populated memory slot through the IPF service, turns them into
 * slot objects with their XMP profiles, and writes 64-byte XMP profile blocks back through the
 * same service. Initialize must run before Slots or XmpSlots contain anything. It gets the DRAM
 * type and slot mask, has ReadSPD and PopulateBytes copy selected byte ranges into one SpdBytes
 * buffer per slot, and builds an SPDSlotDDR5 and its XMPProfileDDR5 objects from that buffer.
 * Slots are only created on DDR5 systems, and only for modules whose SPD major version is 1.
 */
namespace BravaRex.HardwareServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using BravaRex.Common;

    public class SpdService : ISPDService
    {
        /// <summary>
        /// Set once Initialize finishes, whether it built slots, stopped on a non-DDR5 type or
        /// caught an exception, so later calls do nothing.
        /// </summary>
        private bool _initialized;
        private IIpfService _ipf;
        private List<SPDSlot> _slots = new List<SPDSlot>();

        public SpdService(IIpfService ipfService)
        {
            _ipf = ipfService;
            _initialized = false;
        }

        /// <summary>
        /// Hands out the internal list itself, not a copy; the cast works because SPDSlot
        /// implements both ISPDSlot and IXMPSlot and IEnumerable is covariant.
        /// </summary>
        public IEnumerable<ISPDSlot> Slots
        {
            get
            {
                return (IEnumerable<ISPDSlot>)_slots;
            }
        }

        public IEnumerable<IXMPSlot> XmpSlots
        {
            get
            {
                return (IEnumerable<IXMPSlot>)_slots;
            }
        }

        /// <summary>
        /// Raw SPD image of one slot: ByteValid holds 1 at each offset that was read and 0
        /// elsewhere. Only the DRAMType constructor allocates the two 1024-byte arrays; copies of
        /// the struct share those arrays.
        /// </summary>
        public struct SpdBytes
        {
            public byte[] ByteValid;

            public byte[] Bytes;

            public DRAMType DRAMType;

            public SpdBytes(DRAMType dramType)
            {
                Bytes = new byte[1024];
                ByteValid = new byte[1024];
                DRAMType = dramType;
            }
        }

        private const int DRAM_TYPE_BYTE = 2;

        public void Initialize()
        {
            if (!_initialized)
            {
                DateTime currentTime = DateTime.Now;
                try
                {
                    MemoryModuleInformationOutput mmioOutput = _ipf.GetMemoryModuleInformation();
                    // No slots are read for any type but DDR5; the flag is set so the check isn't
                    // repeated.
                    if (mmioOutput.DRAMType != DRAMType.DDR5)
                    {
                        Log.LogWarning($"XMP unsupported DRAM Type detected: {mmioOutput.DRAMType}");
                        _initialized = true;
                        return;
                    }

                    for (byte i = 0; i < 8; i++)
                    {
                        // Bit i of EnabledMask marks slot i as populated; for example, a mask of
                        // 0x05 reads slots 0 and 2.
                        if (((1 << i) & mmioOutput.EnabledMask) > 0)
                        {
                            SpdBytes readSpdInfo = ReadSPD(i, mmioOutput.DRAMType);
                            DRAMType dramType = readSpdInfo.DRAMType;
                            if (dramType == DRAMType.DDR5)
                            {
                                SPDSlotDDR5 slotInfo = new SPDSlotDDR5(i, readSpdInfo.Bytes, readSpdInfo.ByteValid);
                                if (slotInfo.SpdVersion.Major == 1) // DDR5 is only valid for 1.0 spec
                                {
                                    // The slot is listed before its profiles are checked, so it
                                    // stays listed even if profile parsing fails or throws.
                                    _slots.Add(slotInfo);
                                    // One failed profile drops the whole list for this slot, valid
                                    // profiles included; the slot then keeps whatever XmpProfiles
                                    // it already had.
                                    bool profileReadFailed = false;
                                    List<IXmpProfile> profileList = new List<IXmpProfile>();
                                    // Byte 643 must have been read and be nonzero, and its low
                                    // three bits gate profiles 0 to 2; for example, 0x05 parses
                                    // profiles 0 and 2 only.
                                    if (readSpdInfo.ByteValid[643] == 1 && readSpdInfo.Bytes[643] >= 1)
                                    {
                                        if ((readSpdInfo.Bytes[643] & 1) > 0)
                                        {
                                            XMPProfileDDR5 profile = new XMPProfileDDR5(this, readSpdInfo.Bytes, readSpdInfo.ByteValid, i, 0u);
                                            if (profile.IsProfileValid)
                                            {
                                                profileList.Add(profile);
                                            }
                                            else
                                            {
                                                Log.LogError("CRC check failed for XMP 0");
                                                profileReadFailed = true;
                                            }
                                        }

                                        if ((readSpdInfo.Bytes[643] & 2) > 0)
                                        {
                                            XMPProfileDDR5 profile2 = new XMPProfileDDR5(this, readSpdInfo.Bytes, readSpdInfo.ByteValid, i, 1u);
                                            if (profile2.IsProfileValid)
                                            {
                                                profileList.Add(profile2);
                                            }
                                            else
                                            {
                                                Log.LogError("CRC check failed for XMP 1");
                                                profileReadFailed = true;
                                            }
                                        }

                                        if ((readSpdInfo.Bytes[643] & 4) > 0)
                                        {
                                            XMPProfileDDR5 profile3 = new XMPProfileDDR5(this, readSpdInfo.Bytes, readSpdInfo.ByteValid, i, 2u);
                                            if (profile3.IsProfileValid)
                                            {
                                                profileList.Add(profile3);
                                            }
                                            else
                                            {
                                                Log.LogError("CRC check failed for XMP 2");
                                                profileReadFailed = true;
                                            }
                                        }

                                        // Profiles 3 and 4 have no gate bit and are parsed
                                        // whenever byte 643 is nonzero, so each must pass its
                                        // check or the slot loses all of its profiles.
                                        XMPProfileDDR5 profile4 = new XMPProfileDDR5(this, readSpdInfo.Bytes, readSpdInfo.ByteValid, i, 3u);
                                        if (profile4.IsProfileValid)
                                        {
                                            profileList.Add(profile4);
                                        }
                                        else
                                        {
                                            Log.LogError("CRC check failed for XMP 3");
                                            profileReadFailed = true;
                                        }

                                        XMPProfileDDR5 profile5 = new XMPProfileDDR5(this, readSpdInfo.Bytes, readSpdInfo.ByteValid, i, 4u);
                                        if (profile5.IsProfileValid)
                                        {
                                            profileList.Add(profile5);
                                        }
                                        else
                                        {
                                            Log.LogError("CRC check failed for XMP 4");
                                            profileReadFailed = true;
                                        }
                                    }
                                    if (!profileReadFailed)
                                    {
                                        slotInfo.XmpProfiles = profileList;
                                    }
                                }
                            }
                            else
                            {
                                Log.LogError("DDR type unknown");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed; slots added before the failure stay, and
                    // the flag below is still set, so there is no retry.
                    Log.LogError("Failed to initialize SPD information: " + ex.Message);
                    Log.LogError(ex);
                }
                
                Log.LogInformation($"SPD Read took {DateTime.Now - currentTime}");
                _initialized = true;
            }
        }

        private SpdBytes ReadSPD(byte slotIndex, DRAMType dramType)
        {
            // Every byte starts out invalid, and any DRAM type other than DDR5 returns this empty
            // image.
            SpdBytes spdBytes = new SpdBytes(dramType);
            if (dramType == DRAMType.DDR5)
            {
                // Only these ranges are fetched; for example, 640 to 644 covers byte 643, the
                // profile mask read in Initialize. Offsets outside these ranges stay 0 and marked
                // invalid.
                PopulateBytes(spdBytes, slotIndex, 1, 2);
                PopulateBytes(spdBytes, slotIndex, 4, 1);
                PopulateBytes(spdBytes, slotIndex, 8, 1);
                PopulateBytes(spdBytes, slotIndex, 20, 10);
                PopulateBytes(spdBytes, slotIndex, 512, 2);
                PopulateBytes(spdBytes, slotIndex, 515, 40);
                PopulateBytes(spdBytes, slotIndex, 640, 5);
                PopulateBytes(spdBytes, slotIndex, 649, 1);
                PopulateBytes(spdBytes, slotIndex, 654, 48);
                
                // Five 64-byte blocks at 704, 768, 832, 896 and 960, the last one ending at 1023,
                // the final index of the buffer.
                for (int i = 0; i < 5; i++)
                {
                    int offset = 64 * i;
                    PopulateBytes(spdBytes, slotIndex, 704 + offset, 64);
                }
            }

            return spdBytes;
        }

        /// <summary>
        /// The struct arrives by value, but its arrays are shared with the caller, so these writes
        /// reach ReadSPD's buffer. A failed read leaves the range invalid without logging, and
        /// startByte plus bytesToRead must not exceed 1024.
        /// </summary>
        private void PopulateBytes(SpdBytes spd, byte slotIndex, int startByte, int bytesToRead)
        {
            SpdReadBytesOutput bytes = _ipf.ReadSpdBytes(slotIndex, startByte, bytesToRead);
            if (bytes.IsSuccessful)
            {
                for (int i = 0; i < bytesToRead; i++)
                {
                    int byteIndex = i + startByte;
                    spd.Bytes[byteIndex] = bytes.Bytes[i];
                    spd.ByteValid[byteIndex] = 1;
                }
            }
        }
        /// <summary>
        /// Anything other than exactly 64 bytes throws ArgumentException before the IPF call;
        /// otherwise the service's success flag is returned. The sequence is enumerated again by
        /// ToArray.
        /// </summary>
        public bool WriteXmp(uint slotIndex, uint profileIndex, IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 64)
            {
                throw new ArgumentException(string.Format("Incorrect number of bytes ({0}) passed to WriteXmp", bytes.Count()));
            }
            return _ipf.SetXmpBytes(slotIndex, profileIndex, bytes.ToArray());
        }

        /// <summary>
        /// Looks up the raw type byte in the table; a value absent from the table gives Unknown.
        /// </summary>
        public DRAMType getDRAMType(byte typeByte)
        {
            DRAMType type;
            if (SpdValueTables.DRAMDerivedType.TryGetValue(typeByte, out type))
            {
                return type;
            }
            return DRAMType.Unknown;
        }

        /// <summary>
        /// Checks a caller-supplied flag array: it returns true only for a flag of exactly 1 and
        /// otherwise logs a warning with the index. An index outside the array throws.
        /// </summary>
        public bool BytesAreValid(int b, byte[] _bytesValid)
        {
            if (_bytesValid[b] == 1)
            {
                return true;
            }
            Log.LogWarning(string.Format("SPD Byte {0} is not valid.", b));
            return false;
        }
    }
}
