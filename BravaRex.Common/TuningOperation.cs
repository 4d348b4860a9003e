using System;

namespace BravaRex.Common
{
    /// <summary>
    /// What the GUI is doing when it proposes, applies or discards tuning; the operation notifier
    /// holds the one running, and NA when none is.
    /// </summary>
    public enum TuningOperation
    {
        NA,
        Undefined,
        Propose,
        ProfileProposal,
        ProfileApply,
        Volatile,
        ControlChanges,
        Change,
        ChangeValue,
        Chain,
        Set,
        SetActiveValue,
        SingleValue,
        RestoreDefault,
        IncrementRevert,
        Cancel,
        Discard,
        DiscardChanges,
        DiscardManualChanges,
        DiscardManualSettings,
        MarkItemForDiscard,
        RemoveModification,
        ReapplyManualSettings,
        TuningDiscarded,
        USER_DISCARD,
        ClipboardAdd,
        ClipboardInvalidate,
        ActiveValuesRefreshed,
        IntelSpeedOptimizer,
        HotkeysProfilePairing,
        VF_CURVE_APPLY,
        VF_CURVE_USER_EDIT
    }

    public static class TuningOperationExtensions
    {
        /// <summary>
        /// True for the operations that apply the proposed values.
        /// </summary>
        public static bool IsApply(this TuningOperation operation)
        {
            return operation == TuningOperation.Volatile || operation == TuningOperation.ProfileApply || operation == TuningOperation.VF_CURVE_APPLY;
        }

        /// <summary>
        /// True for the operations that change the active values: the applies, and the speed
        /// optimizer and hotkey pairing, which apply values of their own.
        /// </summary>
        public static bool ChangesActiveValues(this TuningOperation operation)
        {
            return operation.IsApply() || operation == TuningOperation.IntelSpeedOptimizer || operation == TuningOperation.HotkeysProfilePairing;
        }

        /// <summary>
        /// True when the active values were read anew.
        /// </summary>
        public static bool IsRefresh(this TuningOperation operation)
        {
            return operation == TuningOperation.ActiveValuesRefreshed;
        }

        /// <summary>
        /// What the operation was doing, to finish "An error occurred while ...".
        /// </summary>
        public static string ToActionDescription(this TuningOperation operation, string profileName)
        {
            switch (operation)
            {
                case TuningOperation.Propose:
                case TuningOperation.ProfileProposal:
                    return $"proposing profile {profileName}";
                case TuningOperation.ProfileApply:
                    return $"applying profile {profileName}";
                case TuningOperation.HotkeysProfilePairing:
                    return $"applying profile {profileName} for its hotkey";
                case TuningOperation.Volatile:
                case TuningOperation.VF_CURVE_APPLY:
                    return "applying changes";
                case TuningOperation.IntelSpeedOptimizer:
                    return "changing the speed optimizer";
                default:
                    return "proposing changes";
            }
        }
    }

    /// <summary>
    /// A tuning failure as the GUI reports it: the operation that was running, the profile it
    /// concerned, and the result with each control's code.
    /// </summary>
    public class TuningError
    {
        public TuningOperation Operation { get; set; }

        public string ProfileName { get; set; }

        public TuningResult Result { get; set; }

        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Marks a stretch of code during which changes are not to be proposed; sections may nest, and
    /// each Block() ends when what it returns is disposed.
    /// </summary>
    public class BlockingSection
    {
        private int depth;

        public bool IsBlocking
        {
            get { return System.Threading.Volatile.Read(ref depth) > 0; }
        }

        public IDisposable Block()
        {
            System.Threading.Interlocked.Increment(ref depth);
            return new Section(this);
        }

        private sealed class Section : IDisposable
        {
            private BlockingSection owner;

            public Section(BlockingSection owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                if (owner != null)
                {
                    System.Threading.Interlocked.Decrement(ref owner.depth);
                    owner = null;
                }
            }
        }
    }
}
