using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Contract for firmware mailbox commands, including dynamic memory policy and memory frequency
    /// point selection.
    /// </summary>
    public interface IBiosMailboxAccess
    {
        /// <summary>
        /// Reads the current value of the mailbox control identified by biosMailboxId.
        /// </summary>
        uint Read(BiosMailboxId biosMailboxId);

        /// <summary>
        /// Checks whether a control is supported on the current platform
        /// </summary>
        /// <param name="fieldId">The control in question</param>
        /// <returns>Whether or not the control should appear in the list of controls</returns>
        bool IsBiosMailboxValidForThisPlatform(BiosMailboxId fieldId);

        /// <summary>
        /// Writes the command for a field into the interface register; isReadCommand selects a read
        /// or a write command for that field.
        /// </summary>
        WriteResult WriteCommandToInterfaceRegister(BiosMailboxFieldInfo fieldInfo, bool isReadCommand);

        /// <summary>
        /// Places a value in the data register, separate from issuing the command that uses it.
        /// </summary>
        WriteResult WriteToDataRegister(decimal value);

        /// <summary>
        /// Returns the identifier of the dynamic memory policy that is currently active.
        /// </summary>
        uint GetActiveDynamicMemoryPolicy();

        /// <summary>
        /// Returns the frequency point for the XMP1 memory profile.
        /// </summary>
        uint GetXMP1FrequencyPoint();

        /// <summary>
        /// Stores policyId as the active dynamic memory policy.
        /// </summary>
        void SaveActiveDynamicMemoryPolicy(uint policyId);

        /// <summary>
        /// Selects the active memory frequency point and returns whether the change succeeded.
        /// </summary>
        bool SetActiveFrequencyPoint(uint frequencyPoint);
    }
}
