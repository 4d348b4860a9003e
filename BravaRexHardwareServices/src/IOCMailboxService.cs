using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Interface to be implemented by an OcMailboxService. This will be used to allow other parts of our application access to the mailbox/wrmsr.
    /// </summary>
    public interface IOcMailboxService
    {
        /// <summary>
        /// Reads the OC Mailbox data in the specified MAILBOX_INTERFACE register.
        /// </summary>
        /// <param name="command">Command Register: Bits[7:0]</param>
        /// <param name="param1">Param 1 Register: Bits[15:8]</param>
        /// <param name="param2">Param 2 Register: Bits[23:16]</param>
        /// <param name="doRetries">Do retries</param>
        /// <returns>The value read</returns>
        uint ReadMailbox(byte command, byte param1, byte param2, bool doRetries = true);

        /// <summary>
        /// Reads the OC Mailbox data in the specified MAILBOX_INTERFACE register for all available cores.
        /// </summary>
        /// <param name="command">Command Register: Bits[7:0]</param>
        /// <param name="param1">Param 1 Register: Bits[15:8]</param>
        /// <param name="param2">Param 2 Register: Bits[23:16]</param>
        /// <returns>An array containing the value from all cores</returns>
        uint[] ReadMultiCoreMailbox(byte command, byte param1, byte param2, IEnumerable<int> cores);

        /// <summary>
        /// Writes the specified OC Mailbox data.
        /// </summary>
        /// <param name="data">The OC Mailbox data to write.</param>
        /// <param name="command">Command Register: Bits[7:0]</param>
        /// <param name="param1">Param 1 Register: Bits[15:8]</param>
        /// <param name="param2">Param 2 Register: Bits[23:16]</param>
        /// <returns>The OC Mailbox data read from the MAILBOX_INTERFACE register following the write command.
        /// Returns 0 if the completion code was non-zero.
        /// </returns>
        uint WriteMailbox(uint data, byte command, byte param1, byte param2);

        /// <summary>
        /// Writes the specified OC Mailbox data for all available cores.
        /// </summary>
        /// <param name="data">The OC Mailbox data to write.</param>
        /// <param name="command">Command Register: Bits[7:0]</param>
        /// <param name="param1">Param 1 Register: Bits[15:8]</param>
        /// <param name="param2">Param 2 Register: Bits[23:16]</param>
        /// <returns>An array containing the OC Mailbox data read from the MAILBOX_INTERFACE register following the write command for all cores.
        /// Returns 0 in the case where the completion code was non-zero.
        /// </returns>
        uint[] WriteMultiCoreMailbox(uint data, byte command, byte param1, byte param2, IEnumerable<int> cores);

        /// <summary>
        /// Reads the current completion code in the mailbox. The completion code needs to be extracted from the register with a "command" which is executed.
        /// </summary>
        /// <param name="command">Command Register: Bits[7:0]</param>
        /// <param name="param1">Param 1 Register: Bits[15:8]</param>
        /// <param name="param2">Param 2 Register: Bits[23:16]</param>
        /// <returns>The command needed to read said mailbox</returns>
        uint ReadMailboxForCompletionCode(byte command, byte param1, byte param2);
    }
}
