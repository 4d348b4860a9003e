/*
 * Implements IOcMailboxService with fixed results: every read and write ignores its arguments and
 * returns zero, and it keeps no state and needs no call order.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using System.Collections.Generic;

    public class NullOcMailboxService : IOcMailboxService
    {
        public NullOcMailboxService()
        {
        }

        /// <summary>
        /// doRetries changes nothing here, since no mailbox is queried.
        /// </summary>
        public uint ReadMailbox(byte command, byte param1, byte param2, bool doRetries = true)
        {
            return 0;
        }

        public uint[] ReadMultiCoreMailbox(byte command, byte param1, byte param2, IEnumerable<int> cores)
        {
            // The result holds exactly one zero, whether cores lists many entries or none, so its
            // length does not track the core count.
            return new uint[] { 0 };
        }

        public uint WriteMailbox(uint data, byte command, byte param1, byte param2)
        {
            return 0;
        }

        public uint ReadMailboxForCompletionCode(byte command, byte param1, byte param2)
        {
            return 0;
        }

        public uint[] WriteMultiCoreMailbox(uint data, byte command, byte param1, byte param2, IEnumerable<int> cores)
        {
            return new uint[] { 0 };
        }
    }
}
