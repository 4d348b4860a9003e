/*
 * Reads, edits and writes back one DDR5 XMP profile, a 64-byte block at 704 + profile index * 64
 * in the SPD array. The base constructor first calls InitializeConverters to register each field's
 * SPD positions and in-block offsets, then decodes them. The DDR5 constructor then copies the
 * block into ProfileData and checks its CRC to set IsProfileValid. SetValue edits reach
 * ProfileData through UpdateInternalCache, and WriteXMPProfile refreshes the CRC in bytes 62–63
 * before handing the whole block to the SPD service.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class XMPProfileDDR5 : XMPProfile
    {
        /// <summary>
        /// Block size. CalculateCRC covers the first 62 bytes, and the last two hold the CRC.
        /// </summary>
        public const uint PROFILE_SIZE = 64;
        /// <summary>
        /// Set only in the constructor. It is true when all 64 block bytes are valid and the stored
        /// CRC matches; for profile index 3 or higher, bytes 711–715 must also be valid. It has no
        /// effect on which controls the base constructor kept.
        /// </summary>
        private bool _isProfileValid;
        /// <summary>
        /// Base offset where the XMP profile starts.
        /// </summary>
        private uint _bo;
        /// <summary>
        /// Working copy of this profile's block, indexed 0–63 from the block start. It is still
        /// null while the base constructor runs and is allocated just before LoadProfileData fills
        /// it.
        /// </summary>
        private byte[] ProfileData;

        /// <summary>
        /// Clock byte positions for profile 0, shifted by _bo in InitializeConverters. Their
        /// initializers run before the base constructor, so 709 and 710 are in place when it calls
        /// InitializeConverters.
        /// </summary>
        private uint _minCkLsByte = 709;
        private uint _minCkMsByte = 710;

        public bool IsProfileValid { get => _isProfileValid; private set => _isProfileValid = value; }

        public XMPProfileDDR5(ISPDService spdService,
                              byte[] bytes,
                              byte[] bytesValid,
                              uint slotIndex,
                              uint profileIndex) :
            base(spdService, bytes, bytesValid, slotIndex, profileIndex)
        {
            // Same block start that _bo implies: for profile index 1 the block spans 768–831.
            // Every read position registered in InitializeConverters equals 704 + _bo + its write
            // offset.
            uint startOffset = (profileIndex * XMPProfileDDR5.PROFILE_SIZE) + 704;
            this.ProfileData = new byte[PROFILE_SIZE];
            if (LoadProfileData(bytes, bytesValid, startOffset, profileIndex))
            {
                this._isProfileValid = true;
            }
            else
            {
                this._isProfileValid = false;
            }
        }

        /// <summary>
        /// Initializes all the converters. All the offsets are incremented by the base offset of the profile.
        /// </summary>
        protected override void InitializeConverters()
        {
            // Adjust the base offset so entry 0 and entry 1 indicies work out
            this._bo = this.Index * PROFILE_SIZE;

            // For Index 2, _bo is 128 and the clock bytes become 837 and 838.
            this._minCkLsByte += this._bo;
            this._minCkMsByte += this._bo;

            // Fill in the name of the profile.
            Name = $"Profile {Index + 1u}";

            // FrequencyMT is decoded from the two clock bytes. The base SetValue reads it back
            // through TryGetValue to get the picosecond period used for encoding cycle-based
            // timings.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.FrequencyMT,
                new XmpProfileFieldDefinition(
                    new PicosecondsMegaTransferFieldConverter(),
                    new List<uint>() { _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 5, 6 }));

            // Voltages are single bytes at block offsets 0, 1, 2 and 4; offset 3 is not
            // registered.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.VoltageVDDQ,
                new XmpProfileFieldDefinition(
                    new VoltageFieldConverterDDR5(),
                    new List<uint>() { 704 + this._bo },
                    new List<uint>() { 0 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.VoltageVDD,
                new XmpProfileFieldDefinition(
                    new VoltageFieldConverterDDR5(),
                    new List<uint>() { 705 + this._bo },
                    new List<uint>() { 1 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.VoltageVDD2,
                new XmpProfileFieldDefinition(
                    new VoltageFieldConverterDDR5(),
                    new List<uint>() { 706 + this._bo },
                    new List<uint>() { 2 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.VoltageVPP,
              new XmpProfileFieldDefinition(
                  new VoltageFieldConverterDDR5(),
                  new List<uint>() { 708 + this._bo },
                  new List<uint>() { 4 }));

            // Read lists for two-byte timings add the clock bytes, so an invalid clock byte makes
            // the base constructor drop every timing. The write offsets cover only the timing
            // bytes, because SetValue passes the clock period to ConvertToBytes instead.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingCL,
                new XmpProfileFieldDefinition(
                    new PicosecondsCyclesFieldConverter(),
                    new List<uint>() { 717 + this._bo, 718 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 13, 14 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRCDmin,
                new XmpProfileFieldDefinition(
                    new PicosecondsCyclesFieldConverter(),
                    new List<uint>() { 723 + this._bo, 724 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 19, 20 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRPmin,
                new XmpProfileFieldDefinition(
                    new PicosecondsCyclesFieldConverter(),
                    new List<uint>() { 725 + this._bo, 726 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 21, 22 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRAS,
                new XmpProfileFieldDefinition(
                    new PicosecondsCyclesFieldConverter(),
                    new List<uint>() { 719 + this._bo, 720 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 15, 16 }));

            // tRCmin and both tRFC fields use the nanosecond converter; the other two-byte timings
            // use picoseconds.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRCmin,
                new XmpProfileFieldDefinition(
                    new NanosecondsCyclesFieldConverter(),
                    new List<uint>() { 729 + this._bo, 730 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 25, 26 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRFCmin,
                new XmpProfileFieldDefinition(
                    new NanosecondsCyclesFieldConverter(),
                    new List<uint>() { 731 + this._bo, 732 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 27, 28 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRFCminSamebank,
                new XmpProfileFieldDefinition(
                    new NanosecondsCyclesFieldConverter(),
                    new List<uint>() { 733 + this._bo, 734 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 29, 30 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRCD,
                new XmpProfileFieldDefinition(
                    new PicosecondsCyclesFieldConverter(),
                    new List<uint>() { 721 + this._bo, 722 + this._bo, _minCkLsByte, _minCkMsByte },
                    new List<uint>() { 17, 18 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtWR,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesFieldConverter(),
                        new List<uint>() { 727 + this._bo, 728 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 23, 24 }));

            // The eight fields from here through tCCD_Lmin take three bytes each. These eight are
            // exactly the ones IsControlSupportedByXMPRevision refuses below revision 0x12.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtFAW,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 735 + this._bo, 736 + this._bo, 737 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 31, 32, 33 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDSG,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 738 + this._bo, 739 + this._bo, 740 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 34, 35, 36 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDDLx2,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 741 + this._bo, 742 + this._bo, 743 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 37, 38, 39 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDDLx4,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 744 + this._bo, 745 + this._bo, 746 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 40, 41, 42 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDDLx8,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 747 + this._bo, 748 + this._bo, 749 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 43, 44, 45 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDDS,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 750 + this._bo, 751 + this._bo, 752 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 46, 47, 48 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDLR,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 753 + this._bo, 754 + this._bo, 755 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 49, 50, 51 }));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtCCD_Lmin,
                    new XmpProfileFieldDefinition(
                        new PicosecondsCyclesWithMinimumCyclesFieldConverter(),
                        new List<uint>() { 756 + this._bo, 757 + this._bo, 758 + this._bo, _minCkLsByte, _minCkMsByte },
                        new List<uint>() { 52, 53, 54 }));

            // A single raw byte at offset 60. The base SetValue groups it with the voltages, so it
            // is encoded without a clock period.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtODT_RTT_ON_RTT_OFF,
                new XmpProfileFieldDefinition(
                    new RawByteConverter(),
                    new List<uint>() { 764 + this._bo },
                    new List<uint>() { 60 }));
        }

        /// <summary>
        /// Fills ProfileData and reports whether the block loaded intact. It stops at the first
        /// invalid byte, leaving the later ProfileData bytes zero.
        /// </summary>
        private bool LoadProfileData(byte[] bytes, byte[] bytesValid, uint profileStartOffset, uint profileIndex)
        {
            bool success = true;
            //copy the bytes to the bytearray
            for (uint i = profileStartOffset; i < profileStartOffset + XMPProfileDDR5.PROFILE_SIZE; i++)
            {
                // bytesValid marks a usable byte with 1; any other value ends the copy.
                if (bytesValid[i] == 1)
                {
                    this.ProfileData[i - profileStartOffset] = bytes[i];
                }
                else
                {
                    success = false;
                    break;
                }
            }
            if (success)
            {
                // The stored CRC sits in the last two block bytes. BitConverter follows machine
                // byte order, so on little-endian hardware offset 62 is the low byte, matching
                // WriteXMPProfile.
                uint readRCU = BitConverter.ToUInt16(bytes, (int)(profileStartOffset + XMPProfileDDR5.PROFILE_SIZE - 2));
                // ValidateCRC ignores its offset argument and compares against a CRC computed from
                // ProfileData, which now holds the copied block.
                if(!ValidateCRC(profileStartOffset, readRCU))
                {
                    success = false;
                }
            }

            // For profile index 3 and above, offsets 7–11 are overwritten with bytes 711–715, the
            // same offsets in profile 0's block. This runs after the CRC check, so the CRC was
            // verified on this profile's own bytes, and WriteXMPProfile recomputes it over the
            // replaced ones.
            if (success && profileIndex >= 3)
            {
                int initialoffset = 704;
                for (int index = 7; index <= 11; index++)
                {
                    if (bytesValid[initialoffset + index] == 1)
                    {
                        this.ProfileData[index] = bytes[initialoffset + index];
                    }
                    else
                    {
                        success = false;
                        break;
                    }
                }
            }
            return success;
        }

        private bool ValidateCRC(uint profileStartOffset, uint readCRC)
        {
            uint calculatedCRC = CalculateCRC();
            if (calculatedCRC != readCRC) return false;
            return true;
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021, starting from zero, processed most significant bit first
        /// with no final XOR, over offsets 0–61 of ProfileData.
        /// </summary>
        private uint CalculateCRC()
        {
            uint crc = 0;
            for (int i = 0; i < PROFILE_SIZE - 2; i++)
            {
                // Each byte is folded into the high half of the register before eight shift steps.
                // The ushort casts keep the register at 16 bits, so bits shifted past bit 15 are
                // dropped.
                crc ^= (ushort)(this.ProfileData[i] << 8);
                for (int j = 0; j < 8; ++j)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc <<= 1;
                }
            }
            return (ushort)(crc & 0xFFFF);
        }

        #region Overridden Methods

        /// <summary>
        /// Copies encoded bytes into ProfileData at the in-block offsets from the field's write
        /// list, pairing them by position. Nothing reaches the module until WriteXMPProfile runs.
        /// </summary>
        protected override bool UpdateInternalCache(IEnumerable<byte> bytesToWrite, IEnumerable<uint> offsetsToWrite)
        {
            try
            {
                // If bytesToWrite has more items than offsetsToWrite, or an offset is past 63, an
                // exception is thrown and the method returns false. Bytes copied in earlier
                // iterations stay in ProfileData.
                for (int index = 0; index < bytesToWrite.Count(); index++)
                {
                    ProfileData[offsetsToWrite.ElementAt(index)] = bytesToWrite.ElementAt(index);
                }
            }
            catch (Exception ex)
            {
                Log.LogError("failed to write XMP data" + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Triggers the SPD service to write the XMP Profile.
        /// </summary>
        public override bool WriteXMPProfile()
        {
            // Calculate CRC and update the buffer to write.
            uint calculatedCRC = CalculateCRC();
            // The CRC is stored low byte first: 0x1A2B puts 0x2B at offset 62 and 0x1A at offset
            // 63. Edits made through SetValue leave the stored CRC stale until this runs.
            ProfileData[62] = (byte)(calculatedCRC & 0xff);
            ProfileData[63] = (byte)((calculatedCRC >> 8) & 0xff);
            
            // Returns whatever the SPD service reports. The block is sent even when IsProfileValid
            // is false.
            return _service.WriteXmp(Slot, Index, this.ProfileData);
        }
        #endregion

        /// <summary>
        /// Determines if the given control is supported by the given XMP revision.
        /// </summary>
        public override bool IsControlSupportedByXMPRevision(int xmpRevision, ControlIdHelper.XmpControls xmpControl)
        {
            bool result = false;
            // From revision 0x12 on, every control is allowed; below it, the eight three-byte
            // timings are refused and all others allowed. For example, revision 0x10 gives false
            // for TimingtFAW and true for TimingCL.
            if (xmpRevision >= 0x12)
            {
                result = true;
            }
            else
            {
                switch (xmpControl)
                {
                    case ControlIdHelper.XmpControls.TimingtFAW:
                    case ControlIdHelper.XmpControls.TimingtRRDSG:
                    case ControlIdHelper.XmpControls.TimingtRRDDLx2:
                    case ControlIdHelper.XmpControls.TimingtRRDDLx4:
                    case ControlIdHelper.XmpControls.TimingtRRDDLx8:
                    case ControlIdHelper.XmpControls.TimingtRRDDS:
                    case ControlIdHelper.XmpControls.TimingtRRDLR:
                    case ControlIdHelper.XmpControls.TimingtCCD_Lmin:
                        // Not supported in this version
                        break;
                    default:
                        result = true;
                        break;
                }

            }
            return result;
        }
    }
}
