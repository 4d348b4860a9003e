namespace Intel.Overclocking.SDK.Tuning
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using Intel.Overclocking.SDK.Profile;
    using IntelOverclockingSDK.Common;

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

        /// <summary>
        /// The values the speed optimizer (ISO) of that type would apply.
        /// </summary>
        List<XtuTuningProposal> GetSpeedOptimizerValues(IsoType isoType);

        /// <summary>
        /// Turns ISO of that type on, or turns ISO off; a Constants.SPEED_OPTIMIZER_RESULT.
        /// </summary>
        int UpdateSpeedOptimizerState(bool on, IsoType isoType = IsoType.Current);

        /// <summary>
        /// The already-activated result of the ISO type that is on, or ISO_ACTIVATION_FAILED when
        /// none is.
        /// </summary>
        int GetSpeedOptimizerState();

        /// <summary>
        /// The values in place before ISO was turned on; null when none are kept.
        /// </summary>
        XtuTuningProfile GetPreIsoProfile();

        XtuTuningChangeList GetActiveTuningProfile();
    }

    /// <summary>
    /// The process's one tuning library, a client of the server through its TuningConnection: over
    /// the pipe, or in-process once ClientLibrary.Initialize has registered a direct connection.
    /// </summary>
    public class TuningLibrary : ITuningLibrary
    {
        /// <summary>
        /// The hidden profile that keeps the values from before ISO was turned on.
        /// </summary>
        private const string PreIsoProfileName = "{Pre-ISO values}";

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

        public List<XtuTuningProposal> GetSpeedOptimizerValues(IsoType isoType)
        {
            return connection.Server.GetSpeedOptimizerValues((int)ResolveIsoType(isoType));
        }

        /// <summary>
        /// Before turning ISO on from off, the active values are kept as a hidden profile in the
        /// profile database, so they outlive the server's memory. Turning off proposes and applies
        /// them while the server still reports ISO on (OnApplyChanges is raised then, even when
        /// nothing changes), and only then turns ISO off on the server.
        /// </summary>
        public int UpdateSpeedOptimizerState(bool on, IsoType isoType = IsoType.Current)
        {
            bool wasOn = ((Constants.SPEED_OPTIMIZER_RESULT)GetSpeedOptimizerState()).IndicatesISOIsOn();
            ProfileLibrary profiles = ProfileLibrary.Instance;
            profiles.Initialize();
            if (on)
            {
                if (!wasOn)
                {
                    profiles.RemoveProfile(PreIsoProfileName);
                    profiles.AddProfile(new XtuTuningProfile { ProfileName = PreIsoProfileName, TuningProfile = ActiveValues(false) }, string.Empty, false, false);
                }

                int result = connection.Server.PerformSpeedOptimization(false, (int)ResolveIsoType(isoType));
                if (!wasOn && result != (int)Constants.SPEED_OPTIMIZER_RESULT.ISO_SUCCESS)
                {
                    profiles.RemoveProfile(PreIsoProfileName);
                }

                return result;
            }

            XtuTuningProfile preIso = GetPreIsoProfile();
            if (wasOn && preIso != null)
            {
                if (!ProfileLibrary.ProposeProfile(preIso) || !ApplyChanges(false))
                {
                    return (int)Constants.SPEED_OPTIMIZER_RESULT.ISO_ACTIVATION_FAILED;
                }

                profiles.RemoveProfile(PreIsoProfileName);
            }

            int turnedOff = connection.Server.TurnOffSpeedOptimization(false);
            return wasOn && preIso == null ? (int)Constants.SPEED_OPTIMIZER_RESULT.NO_PRE_ISO_PROFILE : turnedOff;
        }

        public int GetSpeedOptimizerState()
        {
            return connection.Server.PerformSpeedOptimization(true, (int)IsoType.Current);
        }

        public XtuTuningProfile GetPreIsoProfile()
        {
            ProfileLibrary.Instance.Initialize();
            return ProfileLibrary.Instance.GetProfile(PreIsoProfileName);
        }

        public XtuTuningChangeList GetActiveTuningProfile()
        {
            return ActiveValues(true);
        }

        /// <summary>
        /// Current stands for the ISO type that is on, else the standard one.
        /// </summary>
        internal IsoType ResolveIsoType(IsoType isoType)
        {
            if (isoType != IsoType.Current)
            {
                return isoType;
            }

            Initialize();
            return ((Constants.SPEED_OPTIMIZER_RESULT)GetSpeedOptimizerState()).FromAlreadyActivatedResult(out isoType) ? isoType : IsoType.Iso;
        }

        /// <summary>
        /// The controls' active values, read-only ones too or not.
        /// </summary>
        private XtuTuningChangeList ActiveValues(bool readOnlyToo)
        {
            XtuTuningChangeList values = new XtuTuningChangeList();
            foreach (ClientTuningControl control in GetAvailableControls().Where(c => readOnlyToo || !c.ReadOnly))
            {
                values.ProposedValues.Add(new TuningItem(control.Id.ToString(), new TuningValue { Value = control.ActiveValue }, control.Enabled, control.RequiresReboot));
                values.RebootRequired |= control.RequiresReboot;
            }

            return values;
        }
    }
}
