namespace BravaRex.Common
{
    public static partial class ControlIdHelper
    {
        /// <summary>
        /// The fields of an XMP profile that can be read and edited.
        /// </summary>
        public enum XmpControls
        {
            FrequencyMT,
            VoltageVDD,
            VoltageVDDQ,
            VoltageVDD2,
            VoltageVPP,
            TimingCL,
            TimingtRAS,
            TimingtRCD,
            TimingtRCDmin,
            TimingtRPmin,
            TimingtRCmin,
            TimingtRFCmin,
            TimingtRFCminX,
            TimingtRFCminSamebank,
            TimingtCCD_Lmin,
            TimingtWR,
            TimingtWRmin,
            TimingtRRDLR,
            TimingtRRDDS,
            TimingtFAW,
            TimingtRRDSG,
            TimingtRRDDLx2,
            TimingtRRDDLx4,
            TimingtRRDDLx8,
            TimingtODT_RTT_ON_RTT_OFF
        }
    }
}
