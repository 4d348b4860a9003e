namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Enable Applications to Persist changes to the Platform
    /// And Receive Persisted Changes Upon Reboot
    /// </summary>
    public interface IApplicationPersistenceDevice
    {
        /// <summary>
        /// Gets a collection of the most recent changes submitted to... committed to... the Platform
        /// </summary>
        /// <remarks>
        /// Technically, it works a bit differently, but from the standpoint of
        /// the owner of this interface, just this collection is returned.
        /// This collection of Proposed Tuning Controls are just those changes committed over the boot record.
        /// If a control is requested that does not exist here, it returns whatever is normally reported
        /// when polling a Tuning control (which is current, but not necessarily persistent).
        /// </remarks>
        IEnumerable<TuningProposal> PlatformChanges { get; }

        /// <summary>
        /// Gets a collection of the Tuning Controls that represent the Current State of the System at Boot Record
        /// </summary>
        /// <remarks>
        /// Technically, it works a bit differently, but from the standpoint of
        /// the owner of this interface, just this collection is returned.
        /// A request for a tuning control not in this list will return whatever value is
        /// currently being reported (not...necessarily... persisted).
        /// </remarks>
        IEnumerable<TuningProposal> BootValues { get; }

        /// <summary>Gets the core mask of the disabled cores from the last boot time</summary>
        ulong CoreDisableMask { get; }

        /// <summary>Gets a mapping of physical core indices to APIC IDs</summary>
        IReadOnlyDictionary<int, int> PhysicalCoreIdToApicId { get; }

        /// <summary>Gets the num enabled perf cores.</summary>
        int NumEnabledPerformanceCores { get; }

        /// <summary>
        /// The Commit Operation Finalizes the state of any changes that have been made prior to the call.
        /// The function does not require a reboot to recall previously saved values.
        /// </summary>
        /// <param name="tuningState">The current list of tuning controls from the HW Data Source.</param>
        /// <param name="rebootPersistedControls">Enumeration of control IDs that require a reboot to apply.</param>
        void CommitChanges(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> rebootPersistedControls);

        /// <summary>
        /// Clears Changes Made Prior to Calling.  Usually After a Commit
        /// </summary>
        void ClearChanges();

        /// <summary>
        /// Opens and Analyzes the most recently created device
        /// </summary>
        /// <param name="hardwareKey">The key used to check that the stored controls are applicable to this platform.</param>
        void LoadSettings(string hardwareKey);

        /// <summary>
        /// Sets the cached platform cores information.
        /// </summary>
        /// <param name="cores">The platform cores.</param>
        void SetCoresCache(IPlatformCores cores);
    }
}
