namespace Intel.Overclocking.SDK.Tuning
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.Core.Client;

    /// <summary>
    /// How an apply of the proposed changes ended.
    /// </summary>
    public enum ApplyChangeStatus
    {
        Success,
        Failure
    }

    public delegate void ApplyChangesDelegate(ApplyChangeStatus status);

    /// <summary>
    /// The server's tuning: its controls, and changes proposed, then applied or discarded.
    /// </summary>
    public interface ITuningLibrary
    {
        event ProposeChangesDelegate OnProposeChanges;

        event ApplyChangesDelegate OnApplyChanges;

        /// <summary>
        /// Raised once the server has re-read the active values from the hardware.
        /// </summary>
        event Action OnActiveValuesRefresh;

        bool DoRestoreUserValuesAtBoot { get; set; }

        bool Initialize();

        List<ClientTuningControl> GetAvailableControls();

        List<CoreDrive> GetDrives();

        TuningResult ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile, bool notUsed);

        TuningResult ApplyChanges(bool forceRestart);

        List<ClientTuningProposalResult> DiscardChanges();

        /// <summary>
        /// Proposes the values and, when the server accepts them, applies them.
        /// </summary>
        TuningResult Tune(IEnumerable<ClientTuningProposal> proposals, out bool requiresReboot);

        void Restart();

        decimal GetCoreVoltageValue();

        TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio);

        TuningResult RestoreRatiosAfterCharacterization();

        void RefreshActiveValuesFromHardwareAccess(bool notUsed);
    }

    /// <summary>
    /// The process's one tuning library, a client of the server through its TuningConnection: over
    /// the pipe, or in-process once ClientLibrary.Initialize has registered a direct connection.
    /// </summary>
    public class TuningLibrary : ITuningLibrary
    {
        private readonly TuningConnection connection = new TuningConnection();

        public static TuningLibrary Instance { get; } = new TuningLibrary();

        public event ProposeChangesDelegate OnProposeChanges
        {
            add { connection.OnProposeChanges += value; }
            remove { connection.OnProposeChanges -= value; }
        }

        public event ApplyChangesDelegate OnApplyChanges;

        public event Action OnActiveValuesRefresh;

        public bool DoRestoreUserValuesAtBoot
        {
            get { return connection.Server.GetDoRestoreUserValuesAtBoot(); }
            set { connection.Server.SetDoRestoreUserValuesAtBoot(value); }
        }

        /// <summary>
        /// The connection the profile library reads the default profile through.
        /// </summary>
        internal TuningConnection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// Connects unless connected already; false when the server cannot be reached.
        /// </summary>
        public bool Initialize()
        {
            lock (connection)
            {
                if (connection.Server == null)
                {
                    connection.Initialize(IoC.IsRegistered<IDirectServerConnection>());
                }

                return connection.Server != null;
            }
        }

        public List<ClientTuningControl> GetAvailableControls()
        {
            return connection.GetAvailableControls();
        }

        public List<CoreDrive> GetDrives()
        {
            return connection.GetDrives();
        }

        /// <summary>
        /// The last flag is passed by callers but changes nothing here.
        /// </summary>
        public TuningResult ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile, bool notUsed)
        {
            return connection.ProposeChange(proposals, out proposalDelta, out requiresReboot, isProfile);
        }

        public TuningResult ApplyChanges(bool forceRestart)
        {
            TuningResult result = connection.ApplyChanges(forceRestart);
            OnApplyChanges?.Invoke(result ? ApplyChangeStatus.Success : ApplyChangeStatus.Failure);
            return result;
        }

        public List<ClientTuningProposalResult> DiscardChanges()
        {
            return connection.DiscardChanges();
        }

        public TuningResult Tune(IEnumerable<ClientTuningProposal> proposals, out bool requiresReboot)
        {
            TuningResult result = ProposeChange(proposals.ToList(), out List<ClientTuningProposalResult> delta, out requiresReboot, false, false);
            return result ? ApplyChanges(false) : result;
        }

        public void Restart()
        {
            connection.Restart();
        }

        public decimal GetCoreVoltageValue()
        {
            return connection.Server.GetCoreVoltageValue();
        }

        public TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio)
        {
            return connection.Server.SetRatiosBeforeCharacterization(ratio, isFirstRatio);
        }

        public TuningResult RestoreRatiosAfterCharacterization()
        {
            return connection.Server.RestoreRatiosAfterCharacterization();
        }

        /// <summary>
        /// The flag is passed by callers but changes nothing here.
        /// </summary>
        public void RefreshActiveValuesFromHardwareAccess(bool notUsed)
        {
            connection.Server.RefreshActiveValuesFromHardwareAccess();
            OnActiveValuesRefresh?.Invoke();
        }
    }
}
