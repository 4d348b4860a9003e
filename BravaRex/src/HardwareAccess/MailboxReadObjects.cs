/*
 * Carry batch mailbox reads: each request names one field and its cores, and each output holds
 * that field's value.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class MailboxReadRequest
    {
        public uint FieldId { get; set; }

        public IEnumerable<int> Cores { get; set; }
    }    

    public class MailboxReadOutput
    {
        public uint FieldId { get; set; }

        public uint Value { get; set; }
    }

    public class FormattedMailboxReadOutput
    {
        public uint FieldId { get; set; }

        /// <summary>
        /// Decimal formatted value, unlike the raw uint in MailboxReadOutput.
        /// </summary>
        public decimal Value { get; set; }
    }
}
