/*
 * Describes one DDR4 XMP profile by giving the base XMPProfile each field's converter and SPD byte
 * positions. The base constructor calls InitializeConverters, which shifts every position by Index
 * * 47 so one table serves every profile. The base then decodes those bytes and drops any field
 * with a byte flagged invalid. UpdateInternalCache and WriteXMPProfile are not overridden, so both
 * SetValue and WriteXMPProfile return false here.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System.Collections.Generic;

    /// <summary>
    /// Class that represents all the information that can be set in a profile.
    /// The offsets are determined by the XTU Datasheet for XMP Profile $V1.55.
    /// </summary>
    public class XMPProfileDDR4 : XMPProfile
    {
        /// <summary>
        /// Byte distance between consecutive profiles in the SPD array; profile N's fields lie N *
        /// 47 bytes after profile 0's.
        /// </summary>
        private const uint PROFILE_SIZE = 47;

        /// <summary>
        /// Base offset where the XMP profile starts.
        /// </summary>
        private uint _bo;

        /// <summary>
        /// MTB and LTB are passed unchanged to every timebase converter below, always together with
        /// the two frequency bytes.
        /// </summary>
        private static readonly decimal MTB = 0.125M;
        private static readonly decimal LTB = 0.001M;
        /// <summary>
        /// Frequency byte positions for profile 0. C# runs field initializers before the base
        /// constructor, so these already hold 396 and 431 when the base constructor calls
        /// InitializeConverters.
        /// </summary>
        private uint _frqByte = 396;
        private uint _frqByteFine = 431;

        /// <summary>
        /// The base constructor sets Index and Slot, calls InitializeConverters and decodes the
        /// bytes; this body adds nothing.
        /// </summary>
        public XMPProfileDDR4(ISPDService spdService,
                              byte[] bytes,
                              byte[] bytesValid,
                              uint slotIndex,
                              uint profileIndex) :
            base(spdService, bytes, bytesValid, slotIndex, profileIndex)
        {
        }

        /// <summary>
        /// Initializes all the converters. All the offsets are incremented by the base offset of the profile.
        /// </summary>
        protected override void InitializeConverters()
        {
            // Adjust the base offset for the profile index.
            this._bo = this.Index * PROFILE_SIZE;

            // Shifted in place, so this relies on InitializeConverters running once per instance.
            // For Index 1, _bo is 47 and the bytes become 443 and 478.
            this._frqByte += this._bo;
            this._frqByteFine += this._bo;

            // Index is zero-based, so Index 0 is named Profile 1.
            Name = $"Profile {Index + 1u}";

            // The first list holds absolute SPD positions shifted by _bo; the second holds small
            // offsets that are never shifted.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.FrequencyMT,
                new XmpProfileFieldDefinition(
                    new TimebaseFrequencyFieldConverter(MTB, LTB),
                    new List<uint>() {_frqByte, _frqByteFine },
                    new List<uint>() {3, 38}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.VoltageVDD,
                new XmpProfileFieldDefinition(
                    new VoltageFieldConverterDDR4(),
                    new List<uint>() {393 + _bo },
                    new List<uint>() {0}));

            // Each timing's position list ends with the two frequency bytes, so the converter
            // receives the clock with the timing bytes. If either frequency byte is invalid, the
            // base constructor drops every timing as well as the frequency.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingCL,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesFieldConverter(MTB, LTB),
                    new List<uint>() {401 + _bo, 430 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {8, 37}));

            // The high position comes first here (414 before 413), and the converter receives the
            // bytes in list order.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtCCD_Lmin,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesMultibyteFieldConverter(MTB, LTB, 0x0F, 0x00),
                    new List<uint>() {414 + _bo, 413 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {21, 20}));

            // tRCDmin and tRPmin both read byte 404 + _bo and differ only in the extra converter
            // arguments: 0x0F, 0 versus 0xF0, 4.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRCDmin,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesMultibyteFieldConverter(MTB, LTB, 0x0F, 0x00),
                    new List<uint>() {405 + _bo, 404 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {12, 11}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRPmin,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesMultibyteFieldConverter(MTB, LTB, 0xF0, 4),
                    new List<uint>() {406 + _bo, 404 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {13, 11}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRAS,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesFieldConverter(MTB, LTB),
                    new List<uint>() {402 + _bo, 429 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {9, 36}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRCmin,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesMultibyteFieldConverter(MTB, LTB),
                    new List<uint>() {407 + _bo, 408 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {14, 15}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRFCmin,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesMultibyteFieldConverter(MTB, LTB),
                    new List<uint>() {409 + _bo, 410 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {16, 17}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRFCminX,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesMultibyteFieldConverter(MTB, LTB),
                    new List<uint>() {411 + _bo, 412 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {18, 19}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRCD,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesFieldConverter(MTB, LTB),
                    new List<uint>() {403 + _bo, 428 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {10, 35}));

            // The key is TimingtWRmin, which the base SetValue switch does not list, so this field
            // is reachable only through TryGetValue.
            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtWRmin,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesFieldConverter(MTB, LTB),
                    new List<uint>() {415 + _bo, 426 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {22, 33}));

            this._converterDefinitions.Add(ControlIdHelper.XmpControls.TimingtRRDDS,
                new XmpProfileFieldDefinition(
                    new TimebaseCyclesFieldConverter(MTB, LTB),
                    new List<uint>() {416 + _bo, 425 + _bo, _frqByte, _frqByteFine },
                    new List<uint>() {23, 32}));
        }
    }
}
