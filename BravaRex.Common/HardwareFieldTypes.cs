namespace BravaRex.Common
{
    /// <summary>
    /// The OC mailbox domains, numbered as the mailbox's param1 numbers them. The names the
    /// engine gives a domain in different places are aliases of one number.
    /// </summary>
    public enum MailboxDomain : byte
    {
        IA_Core = 0,
        IntelProcessorCore = IA_Core,
        Ragtime = 1,
        IntelGraphics = Ragtime,
        CLR = 2,
        Cache = CLR,
        Ring = CLR,
        SystemAgent = 3,
        Uncore = SystemAgent,
        Atom = 4
    }

    /// <summary>
    /// The OC mailbox commands (bits 7:0 of the mailbox interface register) that the
    /// hardware-access layer uses; each write command stores what the read command listed just
    /// before it returns.
    /// </summary>
    public enum MailboxCommand : byte
    {
        /// <summary>No command: a field without a write command is read-only.</summary>
        None = 0x00,
        /// <summary>Per domain: bits 7:0 the highest OC ratio, bit 8 ratio, bit 9 voltage
        /// override, bit 10 voltage offset supported.</summary>
        ReadCapabilities = 0x01,
        /// <summary>param1 selects a VR; bits 3:0 its SVID address.</summary>
        ReadVrTopology = 0x04,
        /// <summary>Fixed platform values: param1 0 the maximum non-turbo ratio, 1 and 2 the base
        /// clock and the SoC base clock in 10 kHz units, 3 the memory channel count, 4 the
        /// cross-cluster (E-core turbo) control bits.</summary>
        ReadPlatformInfo = 0x05,
        /// <summary>Per domain: bits 7:0 max ratio, 19:8 voltage target (1/1024 V), bit 20
        /// voltage mode (1 = override), 31:21 voltage offset (signed, 1/1024 V).</summary>
        ReadVfSettings = 0x10,
        WriteVfSettings = 0x11,
        /// <summary>Ratio limits, bits 7:0: param2 0 the P-core turbo limit and 1 the E-core
        /// turbo limit for param1 + 1 active cores, 2 the ratio limit of P-core param1 and 3 of
        /// E-core param1.</summary>
        ReadRatioLimits = 0x1A,
        WriteRatioLimits = 0x1B
    }

    /// <summary>
    /// Where one field sits in the OC mailbox and how its value is formatted: Bits bits from
    /// Offset of the register that ReadCommand reads for Param1 and Param2; the formatted value
    /// is the raw value (sign-extended when Signed) times Scale.
    /// </summary>
    public class MailboxFieldInfo
    {
        public uint FieldId { get; set; }
        public string Name { get; set; }
        public MailboxCommand ReadCommand { get; set; }
        public MailboxCommand WriteCommand { get; set; }
        public byte Param1 { get; set; }
        public byte Param2 { get; set; }
        public byte Offset { get; set; }
        public byte Bits { get; set; }
        public bool Signed { get; set; }
        public decimal Scale { get; set; } = 1m;
        public bool IsWritable => WriteCommand != MailboxCommand.None;
    }

    // The BIOS-mailbox, MSR and ATA field vocabularies that the hardware-access interfaces
    // (IBiosMailboxAccess, IMsrAccess, IAtaAccess) are written against. Nothing in this build
    // implements or resolves those interfaces, so the vocabularies are empty.
    public enum BiosMailboxId
    {
    }

    public class BiosMailboxFieldInfo
    {
    }

    public enum MsrFieldId
    {
    }

    public class MsrFieldInfo
    {
    }

    public enum AtaFieldId
    {
    }

    public class AtaFieldInfo
    {
    }

    public interface IAtaDrive
    {
    }
}
