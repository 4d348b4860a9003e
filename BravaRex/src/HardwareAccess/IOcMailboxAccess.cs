using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Provides a unified mechanism for accessing CPU OC Mailbox Interface
    /// </summary>
    public interface IOcMailboxAccess
    {
        /// <summary>
        /// Reports whether or not OC Ratio functionality is supported
        /// </summary>
        /// <param name="domain">The domain of interest.</param>
        /// <returns>If the feature is supported</returns>
        bool RatioSupported(MailboxDomain domain);
        /// <summary>
        /// Reports whether or not voltage override is supported.
        /// </summary>
        /// <param name="domain">The domain of interest.</param>
        /// <returns>If the feature is supported</returns>
        bool VoltageOverrideSupported(MailboxDomain domain);
        /// <summary>
        /// Reports whether or not voltage offset is supported.
        /// </summary>
        /// <param name="domain">The domain of interest.</param>
        /// <returns>If the feature is supported</returns>
        bool VoltageOffsetSupported(MailboxDomain domain);
        /// <summary>
        /// Reports whether or not Iccmax VR override is supported
        /// </summary>
        /// <param name="domain">The domain of interest.</param>
        /// <returns>If the feature is supported</returns>
        bool IccMaxVRSupported(MailboxDomain domain);
        /// <summary>
        /// Returns whether a mailbox control ID is valid for a platform
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox read field ID.</param>
        bool IsMailboxValidForThisPlatform(uint mailboxFieldId);
        /// <summary>
        /// Reads the entire 32-bit value for a given DC DID.
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox read field.</param>
        /// <returns>The value stored in the DID.</returns>
        uint ReadWholeMailboxValue(uint mailboxFieldId);
        /// <summary>
        /// Reads the Completion Code of the last command executed
        /// </summary>
        /// <param name="command">Base Command</param>
        /// <param name="param1">Mailbox Param 1</param>
        /// <param name="param2">Mailbox Param 2</param>
        /// <returns>uncast mailbox result (includes the lower 16 bits, which are the result of the completion namespace)</returns>
        uint ReadCompletionCode(MailboxCommand command, byte param1, byte param2);
        /// <summary>
        /// Reads an individual mailbox settings by individual control ID.
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox DC Field ID.</param>
        /// <param name="doRetries">Indicates whether or not to perform retries.</param>
        /// <returns>The 32-bit value of the setting.</returns>
        uint ReadMailboxValue(uint mailboxFieldId, bool doRetries = true);
        /// <summary>
        /// Reads an individual mailbox setting and formats it based on whether it is an offset or not.
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox DC Field ID.</param>
        /// <param name="doRetries">Indicates whether or not to perform retries.</param>
        /// <returns>A decimal representing the formatted value.</returns>
        decimal ReadFormattedMailboxValue(uint mailboxFieldId, bool doRetries = true);
        /// <summary>
        /// Reads a mailbox setting.
        /// </summary>
        /// <param name="command">The base mailbox command code.</param>
        /// <param name="param1">The first parameter value for this field.</param>
        /// <param name="param2">The second parameter value for this field.</param>
        /// <param name="offset">The offset representing the bit where the setting begins.</param>
        /// <param name="numBits">The number of bits the setting takes up.</param>
        /// <param name="doRetries">Indicates whether or not to perform retries.</param>
        /// <returns>The 32-bit value that was read.</returns>
        uint ReadMailboxValue(MailboxCommand command, byte param1, byte param2, byte offset, byte numBits, bool doRetries = true);
        /// <summary>
        /// Writes an individual mailbox setting using its corresponding control ID and control value.
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox DC Field ID.</param>
        /// <param name="value">Value to write</param>
        /// <returns>The result of the operation.</returns>
        uint WriteMailboxValue(uint mailboxFieldId, uint value);
        /// <summary>
        /// Writes an individual formatted mailbox setting using its corresponding control ID and control offset
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox DC field ID</param>
        /// <param name="value">Formatted value to write</param>
        /// <returns>The result of the operation.</returns>
        uint WriteFormattedMailboxValue(uint mailboxFieldId, decimal value);
        /// <summary>
        /// Writes a mailbox setting.
        /// </summary>
        /// <param name="writeCommand">The base mailbox command code.</param>
        /// <param name="readCommand">The mailbox read command code.</param>
        /// <param name="param1">The first parameter value for this field.</param>
        /// <param name="param2">The second parameter value for this field.</param>
        /// <param name="offset">The offset representing the bit where the setting begins.</param>
        /// <param name="numBits">The number of bits the setting takes up.</param>
        /// <param name="value">Value to write.</param>
        /// <returns>The result of the write command.</returns>
        uint WriteMailboxValue(MailboxCommand writeCommand, MailboxCommand readCommand, byte param1, byte param2, byte offset, byte numBits, uint value);
        /// <summary>
        /// Method to read a list of mailbox value properties as defined by the provided list of requests
        /// </summary>
        /// <param name="readValues">The list of mailbox read requests: the field ids to read AND the list of cores to read the fields from</param>
        /// <returns>A list of all mailbox field ids requested and their read values</returns>
        /// <remarks>If cores are not valid for the specified feature, their values will not be returned in the output list</remarks>
        IList<MailboxReadOutput> ReadMultiMailboxValues(IList<MailboxReadRequest> readValues);
        /// <summary>
        /// Method to read a list of formatted mailbox value properties as defined by the provided list of requests
        /// </summary>
        /// <param name="readValues">The list of mailbox read requests: the field ids to read AND the list of cores to read the fields from</param>
        /// <returns>A list of all mailbox field ids requested and their read values, formatted per DC Mod Ops usage requirements</returns>
        /// <remarks>If cores are not valid for the specified feature, their values will not be returned in the output list</remarks>
        IList<FormattedMailboxReadOutput> ReadFormattedMultiMailboxValues(IList<MailboxReadRequest> readValues);
        /// <summary>
        /// Writes to Multiple mailbox fields per core OR to multiple mailbox fields for the core system
        /// </summary>
        /// <param name="writeValues">A list of write values: the field id to write to, the write value to commit, and the list of cores to write to</param>
        /// <returns>A dictionary updated with the status codes for every core and mailbox field sent to be written</returns>
        /// <remarks>If cores are not valid for the specified feature, their values will not be included in the output Dictionary and your callee will be responsible to handle not receiving all cores/mailbox register settings you requested</remarks>
        Dictionary<uint, uint> WriteMultiMailboxValues(IList<MailboxWriteValue> writeValues);
        /// <summary>
        /// Gets the mailbox field info for a given field.
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox DC field ID</param>
        /// <returns>Mailbox field info struct</returns>
        MailboxFieldInfo GetFieldInfo(uint mailboxFieldId);
        /// <summary>
        /// Method to determine whether a mailbox command is valid - works for both the full mailbox and the test mailbox.
        /// </summary>
        /// <param name="mailboxFieldId">Mailbox read field ID.</param>
        /// <returns>True if the command is valid, false if not.</returns>
        bool IsOcMailboxCommandValid(uint mailboxFieldId);
        /// <summary>
        /// Method to get the appropriate VR_ADDR value that should be used in the bit field related
        /// to enabling/disabling mailbox iccMax control VR 1 and VR 2.
        /// </summary>
        /// <param name="iccMaxControl">Mailbox iccMax control ID.</param>
        /// <returns>0 for VR 1, 1 for VR 2</returns>
        uint GetVrAddress(uint iccMaxControl);
    }

}
