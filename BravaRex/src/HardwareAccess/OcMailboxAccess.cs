/*
 * Maps numeric field ids to bit ranges of OC mailbox registers and reads or writes them through
 * the injected IOcMailboxService. The constructor fills one table of MailboxFieldInfo entries.
 * Each field-id accessor looks its field up there, then shifts and masks the register the service
 * returns. Formatted calls add a scale and, for signed fields, two's-complement conversion on top
 * of the raw calls, and multi-core calls do the same per core. Capability checks and the
 * VR-address lookup are plain field reads over the same table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The OC mailbox by field, over the hardware services' IOcMailboxService. Each field id names
    /// a bit range of one mailbox register (see MailboxCommand for the registers); a write reads
    /// the register, changes the field's bits and writes the register back, so fields sharing a
    /// register keep each other's values.
    /// </summary>
    public class OcMailboxAccess : IOcMailboxAccess
    {
        // Field ids. The V/F fields of domain d are VfFields + 4d + (0 ratio, 1 voltage target,
        // 2 voltage mode, 3 voltage offset); the capability register of domain d is
        // Capabilities + d; a ratio limit field is its block plus the core (or active-core) index.
        public const uint Capabilities = 0x10;
        public const uint VfFields = 0x20;
        public const uint VrAddressFirst = 0x3B;
        public const uint MaxNonTurboRatio = 0x41;
        public const uint BaseClock = 0x42;
        public const uint SocBaseClock = 0x43;
        public const uint NumMemoryChannels = 185;
        public const uint PCoreTurboRatioLimits = 0x100;
        public const uint ECoreTurboRatioLimits = 0x110;
        public const uint PCoreRatioLimits = 0x120;
        public const uint ECoreRatioLimits = 0x130;

        /// <summary>
        /// Step per raw unit of a voltage target, 1/1024 V, so raw 1229 reads as 1.2001953125 V.
        /// </summary>
        private const decimal Volts = 1m / 1024m;
        /// <summary>
        /// Step per raw unit of the signed voltage offset, 0.9765625 mV, so -50 mV is stored as raw
        /// -51.
        /// </summary>
        private const decimal Millivolts = 1000m / 1024m;

        private readonly IOcMailboxService mailbox;
        /// <summary>
        /// Filled only in the constructor; a second Add with an id already present replaces the
        /// entry instead of throwing.
        /// </summary>
        private readonly Dictionary<uint, MailboxFieldInfo> fields = new Dictionary<uint, MailboxFieldInfo>();

        public OcMailboxAccess(IOcMailboxService mailbox)
        {
            this.mailbox = mailbox;

            // Each domain gets five fields: a read-only capability register, and four fields
            // packed into one V/F register at param1 = domain, param2 = 0.
            foreach (MailboxDomain domain in new[] { MailboxDomain.IA_Core, MailboxDomain.Ragtime, MailboxDomain.CLR, MailboxDomain.SystemAgent, MailboxDomain.Atom })
            {
                byte d = (byte)domain;
                Add(Capabilities + d, "Capabilities" + d, MailboxCommand.ReadCapabilities, MailboxCommand.None, d, 0, 0, 32);
                // Ratio (bits 0-7), voltage target (8-19), mode (20) and offset (21-31) fill the
                // 32-bit register exactly, so a write to one of them leaves the other three
                // intact.
                Add(VfFields + 4u * d, "Ratio" + d, MailboxCommand.ReadVfSettings, MailboxCommand.WriteVfSettings, d, 0, 0, 8);
                Add(VfFields + 4u * d + 1, "VoltageTarget" + d, MailboxCommand.ReadVfSettings, MailboxCommand.WriteVfSettings, d, 0, 8, 12, scale: Volts);
                Add(VfFields + 4u * d + 2, "VoltageMode" + d, MailboxCommand.ReadVfSettings, MailboxCommand.WriteVfSettings, d, 0, 20, 1);
                Add(VfFields + 4u * d + 3, "VoltageOffset" + d, MailboxCommand.ReadVfSettings, MailboxCommand.WriteVfSettings, d, 0, 21, 11, true, Millivolts);
            }

            // The SVID addresses of the VRs: 0x3C feeds the cores, 0x3D the cache, 0x3E the system
            // agent, 0x3F graphics, 0x3B the VR of IccMax control 0x67 (DependencyResolution).
            for (byte vr = 0; vr < 5; vr++)
            {
                // Read-only 4-bit fields; param1 selects VR 0 to 4, and the ids run from 0x3B to
                // 0x3F.
                Add(VrAddressFirst + vr, "VrAddress" + vr, MailboxCommand.ReadVrTopology, MailboxCommand.None, vr, 0, 0, 4);
            }

            // These platform-information items differ only by param1 (0 to 4) and are all
            // read-only; BaseClock and SocBaseClock are in hundredths, so raw 10000 reads as
            // 100.00.
            Add(MaxNonTurboRatio, "MaxNonTurboRatio", MailboxCommand.ReadPlatformInfo, MailboxCommand.None, 0, 0, 0, 8);
            Add(BaseClock, "BaseClock", MailboxCommand.ReadPlatformInfo, MailboxCommand.None, 1, 0, 0, 16, scale: 0.01m);
            Add(SocBaseClock, "SocBaseClock", MailboxCommand.ReadPlatformInfo, MailboxCommand.None, 2, 0, 0, 16, scale: 0.01m);
            Add(NumMemoryChannels, "NumMemoryChannels", MailboxCommand.ReadPlatformInfo, MailboxCommand.None, 3, 0, 0, 4);
            Add(ControlIdHelper.OCMailboxBitCrossClusterControl, "CrossClusterControl", MailboxCommand.ReadPlatformInfo, MailboxCommand.None, 4, 0, 0, 1);

            // P-cores get eight fields per block and E-cores sixteen. param1 is the index and
            // param2 selects the block (0 P turbo, 1 E turbo, 2 P, 3 E), so the id ranges never
            // overlap.
            for (byte i = 0; i < 16; i++)
            {
                if (i < 8)
                {
                    Add(PCoreTurboRatioLimits + i, "PCoreTurboRatioLimit" + i, MailboxCommand.ReadRatioLimits, MailboxCommand.WriteRatioLimits, i, 0, 0, 8);
                    Add(PCoreRatioLimits + i, "PCoreRatioLimit" + i, MailboxCommand.ReadRatioLimits, MailboxCommand.WriteRatioLimits, i, 2, 0, 8);
                }

                Add(ECoreTurboRatioLimits + i, "ECoreTurboRatioLimit" + i, MailboxCommand.ReadRatioLimits, MailboxCommand.WriteRatioLimits, i, 1, 0, 8);
                Add(ECoreRatioLimits + i, "ECoreRatioLimit" + i, MailboxCommand.ReadRatioLimits, MailboxCommand.WriteRatioLimits, i, 3, 0, 8);
            }
        }

        /// <summary>
        /// Capability bits of a domain: 8 ratio, 9 voltage override, 10 voltage offset; IccMax
        /// override is offered wherever voltage override is.
        /// </summary>
        public bool RatioSupported(MailboxDomain domain) => CapabilityBit(domain, 8);

        public bool VoltageOverrideSupported(MailboxDomain domain) => CapabilityBit(domain, 9);

        public bool VoltageOffsetSupported(MailboxDomain domain) => CapabilityBit(domain, 10);

        public bool IccMaxVRSupported(MailboxDomain domain) => CapabilityBit(domain, 9);

        public bool IsMailboxValidForThisPlatform(uint mailboxFieldId)
        {
            // An unknown id gives false here, whereas the field-id accessors below throw.
            return IsOcMailboxCommandValid(mailboxFieldId);
        }

        public uint ReadWholeMailboxValue(uint mailboxFieldId)
        {
            MailboxFieldInfo field = GetFieldInfo(mailboxFieldId);
            // The register comes back unshifted and unmasked, including the bits of neighbouring
            // fields.
            return mailbox.ReadMailbox((byte)field.ReadCommand, field.Param1, field.Param2);
        }

        public uint ReadCompletionCode(MailboxCommand command, byte param1, byte param2)
        {
            return mailbox.ReadMailboxForCompletionCode((byte)command, param1, param2);
        }

        public uint ReadMailboxValue(uint mailboxFieldId, bool doRetries = true)
        {
            MailboxFieldInfo field = GetFieldInfo(mailboxFieldId);
            return ReadMailboxValue(field.ReadCommand, field.Param1, field.Param2, field.Offset, field.Bits, doRetries);
        }

        public decimal ReadFormattedMailboxValue(uint mailboxFieldId, bool doRetries = true)
        {
            MailboxFieldInfo field = GetFieldInfo(mailboxFieldId);
            // Looks the field up again for its sign and scale; the raw value is already shifted
            // down to bit 0.
            return Format(field, ReadMailboxValue(mailboxFieldId, doRetries));
        }

        public uint ReadMailboxValue(MailboxCommand command, byte param1, byte param2, byte offset, byte numBits, bool doRetries = true)
        {
            // Shift first, then mask: a field at offset 21 with 11 bits returns register bits
            // 21-31 as the low bits of the result.
            return (mailbox.ReadMailbox((byte)command, param1, param2, doRetries) >> offset) & Mask(numBits);
        }

        public uint WriteMailboxValue(uint mailboxFieldId, uint value)
        {
            MailboxFieldInfo field = GetFieldInfo(mailboxFieldId);
            // A read-only field completes with IllegalCommandSelectedInParam1 without any mailbox
            // access.
            if (!field.IsWritable)
            {
                return (uint)MailboxCompletionCode.IllegalCommandSelectedInParam1;
            }

            return WriteMailboxValue(field.WriteCommand, field.ReadCommand, field.Param1, field.Param2, field.Offset, field.Bits, value);
        }

        /// <summary>
        /// Writes the formatted value, rounded to the field's step; a value the field cannot hold
        /// completes with InvalidParam and writes nothing.
        /// </summary>
        public uint WriteFormattedMailboxValue(uint mailboxFieldId, decimal value)
        {
            MailboxFieldInfo field = GetFieldInfo(mailboxFieldId);
            // Worked example for VoltageOffset at -50 mV: -50 / 0.9765625 = -51.2, which rounds to
            // -51. The range for 11 signed bits is -1024 to 1023.
            long raw = (long)Math.Round(value / field.Scale, MidpointRounding.AwayFromZero);
            long lowest = field.Signed ? -(1L << (field.Bits - 1)) : 0;
            long highest = field.Signed ? (1L << (field.Bits - 1)) - 1 : (long)Mask(field.Bits);
            if (raw < lowest || raw > highest)
            {
                return (uint)MailboxCompletionCode.InvalidParam;
            }

            // The mask turns a negative raw value into its two's-complement bits, so -51 becomes
            // 1997 (0x7CD).
            return WriteMailboxValue(mailboxFieldId, (uint)raw & Mask(field.Bits));
        }

        public uint WriteMailboxValue(MailboxCommand writeCommand, MailboxCommand readCommand, byte param1, byte param2, byte offset, byte numBits, uint value)
        {
            // Bits of value above numBits are dropped by the mask, not rejected.
            uint mask = Mask(numBits) << offset;
            // This is a read-modify-write: the current register is read first so that the other
            // fields' bits are written back unchanged.
            uint register = mailbox.ReadMailbox((byte)readCommand, param1, param2);
            return mailbox.WriteMailbox((register & ~mask) | ((value << offset) & mask), (byte)writeCommand, param1, param2);
        }

        public IList<MailboxReadOutput> ReadMultiMailboxValues(IList<MailboxReadRequest> readValues)
        {
            var output = new List<MailboxReadOutput>();
            foreach (MailboxReadRequest request in readValues)
            {
                MailboxFieldInfo field = GetFieldInfo(request.FieldId);
                // The service returns one register per core, indexed by core number. Requested
                // cores outside that array are skipped silently, so the output can be shorter than
                // the request.
                uint[] perCore = mailbox.ReadMultiCoreMailbox((byte)field.ReadCommand, field.Param1, field.Param2, request.Cores);
                foreach (int core in request.Cores.Where(c => c >= 0 && c < perCore.Length))
                {
                    // Outputs carry no core number, so callers match them to cores by the order of
                    // request.Cores.
                    output.Add(new MailboxReadOutput { FieldId = request.FieldId, Value = (perCore[core] >> field.Offset) & Mask(field.Bits) });
                }
            }

            return output;
        }

        public IList<FormattedMailboxReadOutput> ReadFormattedMultiMailboxValues(IList<MailboxReadRequest> readValues)
        {
            return ReadMultiMailboxValues(readValues)
                .Select(v => new FormattedMailboxReadOutput { FieldId = v.FieldId, Value = Format(GetFieldInfo(v.FieldId), v.Value) })
                .ToList();
        }

        /// <summary>
        /// Writes each value to its cores (a whole-register write per core, the field's bits
        /// taken from the core's current register); the result holds the worst completion code
        /// per field.
        /// </summary>
        public Dictionary<uint, uint> WriteMultiMailboxValues(IList<MailboxWriteValue> writeValues)
        {
            var results = new Dictionary<uint, uint>();
            foreach (MailboxWriteValue write in writeValues)
            {
                MailboxFieldInfo field = GetFieldInfo(write.FieldId);
                uint mask = Mask(field.Bits) << field.Offset;
                // All cores' registers are read once up front; each core is then written on its
                // own, keeping the other bits of its own register.
                uint[] current = mailbox.ReadMultiCoreMailbox((byte)field.ReadCommand, field.Param1, field.Param2, write.Cores);
                // Codes compare as numbers, so the largest completion code stands for the field;
                // when no requested core is valid, it stays 0.
                uint worst = 0;
                foreach (int core in write.Cores.Where(c => c >= 0 && c < current.Length))
                {
                    uint register = (current[core] & ~mask) | ((write.WriteValue << field.Offset) & mask);
                    uint[] codes = mailbox.WriteMultiCoreMailbox(register, (byte)field.WriteCommand, field.Param1, field.Param2, new[] { core });
                    // DefaultIfEmpty keeps Max from throwing when the service returns no codes for
                    // a core.
                    worst = Math.Max(worst, codes.DefaultIfEmpty(0u).Max());
                }

                // A field id listed twice keeps only the code of its last write.
                results[write.FieldId] = worst;
            }

            return results;
        }

        public MailboxFieldInfo GetFieldInfo(uint mailboxFieldId)
        {
            if (!fields.TryGetValue(mailboxFieldId, out MailboxFieldInfo field))
            {
                // Every field-id accessor fails here for an id the constructor did not add.
                throw new ArgumentOutOfRangeException(nameof(mailboxFieldId), mailboxFieldId, "Unknown OC mailbox field");
            }

            return field;
        }

        /// <summary>
        /// True for a known field whose read command the processor answers.
        /// </summary>
        public bool IsOcMailboxCommandValid(uint mailboxFieldId)
        {
            return fields.TryGetValue(mailboxFieldId, out MailboxFieldInfo field)
                && mailbox.ReadMailboxForCompletionCode((byte)field.ReadCommand, field.Param1, field.Param2) == (uint)MailboxCompletionCode.Pass;
        }

        /// <summary>
        /// VR 1 or 2 (0 or 1) of an IccMax control, from its VR's address; control 102 and up map
        /// to VR address fields 0x3E, 0x3B, 0x3C, 0x3D, 0x3F.
        /// </summary>
        public uint GetVrAddress(uint iccMaxControl)
        {
            uint[] vrFields = { 0x3E, 0x3B, 0x3C, 0x3D, 0x3F };
            uint index = iccMaxControl - ControlIdHelper.CPUMaximumCurrentLimit;
            // Reads bit 0 of the VR's 4-bit address field. An index past the table gives 0 without
            // a read; this includes a control below CPUMaximumCurrentLimit, whose unsigned
            // difference wraps to a large value.
            return index < vrFields.Length ? ReadMailboxValue(vrFields[index]) & 1 : 0;
        }

        private bool CapabilityBit(MailboxDomain domain, int bit)
        {
            // Reads the domain's 32-bit capability field and tests one bit of it.
            return ((ReadMailboxValue(Capabilities + (byte)domain) >> bit) & 1) == 1;
        }

        private static decimal Format(MailboxFieldInfo field, uint raw)
        {
            long value = raw;
            // Sign extension: when the top field bit is set, subtracting 2^bits gives the negative
            // value. So raw 1997 in 11 bits is -51, or -49.8046875 mV after scaling.
            if (field.Signed && ((raw >> (field.Bits - 1)) & 1) == 1)
            {
                value -= 1L << field.Bits;
            }

            return value * field.Scale;
        }

        private static uint Mask(byte bits)
        {
            // A 32-bit field needs this special case: C# masks a uint shift count to five bits, so
            // 1u << 32 is 1 and the mask would come out as 0.
            return bits >= 32 ? uint.MaxValue : (1u << bits) - 1;
        }

        private void Add(uint id, string name, MailboxCommand read, MailboxCommand write, byte param1, byte param2, byte offset, byte bits, bool signed = false, decimal scale = 1m)
        {
            fields[id] = new MailboxFieldInfo
            {
                FieldId = id, Name = name, ReadCommand = read, WriteCommand = write,
                Param1 = param1, Param2 = param2, Offset = offset, Bits = bits, Signed = signed, Scale = scale
            };
        }
    }
}
