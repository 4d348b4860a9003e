namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Base for one XMP profile: each supported control maps to a converter plus the module-data
    /// offsets it reads from and the profile-relative offsets it writes to. Controls whose bytes
    /// were not valid at construction are dropped, so later lookups only see readable controls.
    /// </summary>
    public abstract class XMPProfile : IXmpProfile
    {
        protected ISPDService _service;
        protected Dictionary<ControlIdHelper.XmpControls, XmpProfileFieldDefinition> _converterDefinitions = null;
        protected abstract void InitializeConverters();

        public XMPProfile(ISPDService spdService,
                          byte[] bytes,
                          byte[] bytesValid,
                          uint slotIndex,
                          uint index)
        {
            _service = spdService;

            // Create a dictionary to track the converter definitions.
            _converterDefinitions = new Dictionary<ControlIdHelper.XmpControls, XmpProfileFieldDefinition>();

            Index = index;
            Slot = slotIndex;
            // Must run after Index is set, because subclasses derive their base offset from Index
            // when building the offset lists.
            InitializeConverters();

            List<ControlIdHelper.XmpControls> controlsToRemove = new List<ControlIdHelper.XmpControls>();

            // Initialize the value in all the converters.
            foreach (KeyValuePair<ControlIdHelper.XmpControls, XmpProfileFieldDefinition> converter in _converterDefinitions)
            {
                // A control is kept only if every byte it reads is flagged valid (value 1); one
                // invalid byte removes the whole control.
                if (BytesAreValid(converter.Value.ProfileReadByteIndices, bytesValid))
                {
                    // Bytes are passed in the order of ProfileReadByteIndices, which for timings
                    // ends with the frequency bytes the converter needs to turn a stored time into
                    // cycles.
                    converter.Value.Converter.ConvertFromBytes(converter.Value.ProfileReadByteIndices.Select(i => bytes[i]));
                }
                else
                {
                    controlsToRemove.Add(converter.Key);
                    Log.LogWarning($"Couldn't get value for {converter.Key}");
                }
            }

            // Remove any controls that do not have valid bytes.
            foreach (ControlIdHelper.XmpControls controlToRemove in controlsToRemove)
            {
                _converterDefinitions.Remove(controlToRemove);
            }
        }


        #region Properties
        public uint Index
        {
            get;
            internal set;
        }

        public string Name
        {
            get;
            internal set;
        }

        public uint Slot
        {
            get;
            internal set;
        }
        #endregion

        /// <summary>
        /// Gets the value of a given control in the profile.
        /// </summary>
        /// <param name="valueType">The XMP control in question.</param>
        /// <param name="value">The value of the control.</param>
        /// <returns>true if the control exists in the profile, false otherwise.</returns>
        public bool TryGetValue(ControlIdHelper.XmpControls valueType, out decimal value)
        {
            if (_converterDefinitions.ContainsKey(valueType))
            {
                value = _converterDefinitions[valueType].Converter.Value;
                return true;
            }

            value = default(decimal);
            return false;
        }

        /// <summary>
        /// Returns false for a control not present in this profile or not listed below; nothing is
        /// changed in that case.
        /// </summary>
        public bool SetValue(ControlIdHelper.XmpControls valueType, decimal value)
        {
            IEnumerable<byte> bytesToWrite;
            bool success = false;

            if (_converterDefinitions.ContainsKey(valueType))
            {
                switch (valueType)
                {
                    case ControlIdHelper.XmpControls.FrequencyMT:
                    case ControlIdHelper.XmpControls.VoltageVDD:
                    case ControlIdHelper.XmpControls.VoltageVDDQ:
                    case ControlIdHelper.XmpControls.VoltageVDD2:
                    case ControlIdHelper.XmpControls.VoltageVPP:
                    case ControlIdHelper.XmpControls.TimingtODT_RTT_ON_RTT_OFF:
                        bytesToWrite = _converterDefinitions[valueType].Converter.ConvertToBytes(value);
                        success = UpdateInternalCache(bytesToWrite, _converterDefinitions[valueType].ProfileWriteByteIndices);
                        break;
                    case ControlIdHelper.XmpControls.TimingCL:
                    case ControlIdHelper.XmpControls.TimingtRAS:
                    case ControlIdHelper.XmpControls.TimingtRCD:
                    case ControlIdHelper.XmpControls.TimingtRCDmin:
                    case ControlIdHelper.XmpControls.TimingtRPmin:
                    case ControlIdHelper.XmpControls.TimingtRCmin:
                    case ControlIdHelper.XmpControls.TimingtRFCmin:
                    case ControlIdHelper.XmpControls.TimingtRFCminX:
                    case ControlIdHelper.XmpControls.TimingtRFCminSamebank:
                    case ControlIdHelper.XmpControls.TimingtCCD_Lmin:
                    case ControlIdHelper.XmpControls.TimingtWR:
                    case ControlIdHelper.XmpControls.TimingtRRDLR:
                    case ControlIdHelper.XmpControls.TimingtRRDDS:
                    case ControlIdHelper.XmpControls.TimingtFAW:
                    case ControlIdHelper.XmpControls.TimingtRRDSG:
                    case ControlIdHelper.XmpControls.TimingtRRDDLx2:
                    case ControlIdHelper.XmpControls.TimingtRRDDLx4:
                    case ControlIdHelper.XmpControls.TimingtRRDDLx8:
                        decimal mt;
                        // Timings are stored as times but edited as cycles, so the current
                        // frequency is needed to convert. If the frequency control was dropped, mt
                        // stays 0 and that 0 is what gets converted.
                        TryGetValue(ControlIdHelper.XmpControls.FrequencyMT, out mt);
                        // Converts the profile's current data rate, not a proposed one, so
                        // changing frequency and timings together depends on the order in which
                        // SetValue is called.
                        int ps = PicosecondsMegaTransferFieldConverter.MegaTransfersToPicoseconds((int)mt);
                        bytesToWrite = _converterDefinitions[valueType].Converter.ConvertToBytes(value, ps);
                        success = UpdateInternalCache(bytesToWrite, _converterDefinitions[valueType].ProfileWriteByteIndices);
                        break;
                    default:
                        success = false;
                        break;
                }
            }

            return success;
        }

        /// <summary>
        /// Determines if a proposed value for an XMP parameter is valid.
        /// </summary>
        public bool IsProposedValueValid(ControlIdHelper.XmpControls valueType, decimal value, decimal speed)
        {
            // A zero value skips the conversion check and is reported valid.
            bool isValid = true; // We ignore a zero value because it is simply a parameter attempting to write 0 and is impossible to handle on SVID.

            if (value != 0)
            {
                // The caller supplies the speed here, unlike SetValue, which uses the profile's
                // stored frequency.
                int ps = PicosecondsMegaTransferFieldConverter.MegaTransfersToPicoseconds((int)speed);

                // Indexing the dictionary directly throws KeyNotFoundException for a control that
                // was removed or never defined; callers should check TryGetValue first.
                if (!_converterDefinitions[valueType].Converter.TestByteConversion(value, ps))
                {
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>
        /// Triggers the SPD service to write the XMP Profile.
        /// </summary>
        public virtual bool WriteXMPProfile()
        {      
            // The base profile has no write path and always reports failure; subclasses that can
            // write override this.
            return false;
        }

        /// <summary>
        /// Validates that all the bytes are valid according to the getter.
        /// </summary>
        /// <param name="bytes">The byte indices to validate.</param>
        /// <param name="bytesValid">The array to use to validate the bytes.</param>
        /// <returns>true if all bytes are valid, false otherwise.</returns>
        private bool BytesAreValid(IEnumerable<uint> bytes, byte[] bytesValid)
        {
            bool result = true;
            foreach (uint b in bytes)
            {
                // Every invalid index is logged rather than stopping at the first, so the log
                // shows all bad bytes for a control.
                if (bytesValid[b] != 1)
                {
                    Log.LogWarning($"SPD Byte {b} is not valid.");
                }
                result &= (bytesValid[b] == 1);
            }
            return result;                    
        }

        /// <summary>
        /// Updates all of the bytes in the XMP profile to reflect the changes made by the user.
        /// Note that the base implementation does nothing.
        /// </summary>
        protected virtual bool UpdateInternalCache(IEnumerable<byte> bytesToWrite, IEnumerable<uint> offsetsToWrite)
        {
            // Without an override, SetValue always returns false because nothing can be cached.
            return false;
        }

        /// <summary>
        /// Determines if the given control is supported by the given XMP revision.
        /// </summary>
        public virtual bool IsControlSupportedByXMPRevision(int xmpRevision, ControlIdHelper.XmpControls xmpControl)
        {
            return true;
        }
    }
}
