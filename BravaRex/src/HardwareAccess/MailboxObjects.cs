using BravaRex.Common;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// One field written with one value to each listed core.
    /// </summary>
    public class MailboxWriteValue
    {
        public uint FieldId { get; set; }

        public uint WriteValue { get; set; }

        public IEnumerable<int> Cores { get; set; }
    }

    /// <summary>
    /// Single-core form of MailboxWriteValue, pairing one field and value with exactly one core.
    /// </summary>
    public class MailboxWriteValueSingleCore
    {
        public uint FieldId { get; set; }

        public uint WriteValue { get; set; }

        public int Core { get; set; }
    }

    /// <summary>
    /// Ties a field's mailbox description to the one core it applies to.
    /// </summary>
    public class MailboxFieldInfoSingleCore
    {
        public MailboxFieldInfo MailboxFieldInfo { get; set; }

        public int Core { get; set; }
    }

    /// <summary>
    /// Parameters for one write sent through IPF to an SVID cluster instead of the per-core mailbox
    /// path.
    /// </summary>
    public class IpfWriteParams
    {
        /// <summary>
        /// The write command to send to SVID cluster
        /// </summary>
        public byte WriteCommand { get; set; }

        /// <summary>
        /// The first IPF command to send to SVID cluster
        /// </summary>
        public byte Param1 { get; set; }

        /// <summary>
        /// The second IPF command to send to SVID cluster
        /// </summary>
        public byte Param2 { get; set; }

        /// <summary>
        /// The value to write to the mailbox
        /// </summary>
        /// <remarks>This should be 32-bit for all systems up to Raptor-Lake which means all systems this operation will actually be used on</remarks>
        public uint WriteValue { get; set; }

        /// <summary>
        /// The logical core in for the cluster you wish to write to
        /// </summary>
        /// <remarks>For Desktop platforms, this action will write to all the cores on the SVID cluster containing the index provided</remarks>
        public int Core { get; set; }

        /// <summary>
        /// The list of CMC DataCenter Field IDs you wish to write per core/vr
        /// </summary>
        /// <remarks>For Desktop platforms, internally we will zero pad this dictionary up to max cores on a cluster. For example, P1 Field Ids contains a ratio and voltage. This code will auto expand this dictionary to contain 16 ratios and 16 voltages</remarks>
        public List<uint> FieldIds { get; set; }
    }
}
