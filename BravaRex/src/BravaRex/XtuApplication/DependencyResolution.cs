/*
 * Enforces cross-control rules on a proposed tuning by running a fixed, ordered list of static
 * resolvers over the tuning state. ResolveDependencies takes a snapshot of every control, lets
 * each resolver change the shared ProposableTuningControl objects in place, and then reports as
 * DependencyItems only the controls whose Proposed or Enabled value differs from the snapshot. The
 * resolvers share a few helpers. AdjustProposal moves values, EnableControl and the SetEnabled
 * family change enable state, and ApplyDependencyResolution snaps values to supported ones,
 * optionally yielding to user proposals. Static control id arrays, trimmed by the constructor to
 * the platform's core count, are shared by all instances and helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using PlatformDetection;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// This class resolves Tuning and Monitoring dependencies
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Avoid excessive class coupling")]
    internal class DependencyResolution : IDependencyResolution
    {
        /// <summary>
        /// TurboEnable resets these controls to their Default and disables them when turbo or EIST
        /// is off. The list is four fixed ids followed by every id of the four ratio families,
        /// untrimmed. Ids beyond the platform's core count are included, and SetEnabledDefault
        /// skips them when the state has no such control.
        /// </summary>
        private static uint[] turboDependentItems = new uint[] { 46, 0xD0000005, 0x4C, 0xD0000006 }.Concat(ControlIdHelper.CoreMaxTurboRatio).Concat(ControlIdHelper.EfficientCoreMaxTurboRatio).Concat(ControlIdHelper.ProcessorCoreRatioLimit).Concat(ControlIdHelper.EfficientCoreRatioLimits).ToArray();

        /// <summary>
        /// ResolveDependencies passes this to every resolver. The constructor also reads it for the
        /// core count and FIVR support; the static helpers cannot reach it.
        /// </summary>
        private readonly IPlatformInformation platformInformation;
        /// <summary>
        /// Handed to each resolver by ResolveDependencies; among the listed resolvers only
        /// IccMaxesAreHomogenousAcrossVRs reads hardware through it.
        /// </summary>
        private readonly IOcMailboxAccess mailboxAccess;

        public uint[] GetAcCoreRatios()
        {
            // Returns the shared static array itself, so a caller that writes into it changes what
            // every resolver indexes. After construction it holds the first NumPhysicalPCores ids
            // of CoreMaxTurboRatio.
            return _trlControlIds;
        }

        public uint[] GetPerCoreRatios()
        {
            // Returns the shared static array, holding the first NumPhysicalPCores ids of
            // ProcessorCoreRatioLimit once a constructor has trimmed it.
            return _perCoreRatioControlIds;
        }

        /// <summary>
        /// EnsureSameDomainControlsHaveSameValue uses three parallel voltage groups. In each array,
        /// the first id in array order that appears in a proposal becomes the source value for the
        /// rest of its group. The arrays are not readonly because the constructor removes one
        /// member from each on FIVR platforms.
        /// </summary>
        private static uint[] voltageOverride = { 0x02, 0x51, 0x4D };
        private static uint[] votageTargets = { 0x22, 0x53, 0x4F };
        /// <summary>
        /// GetControlMailboxDomain maps position 0 of all three arrays to SystemAgent, position 1
        /// to IntelProcessorCore and position 2 to IntelGraphics. Domain pairing therefore lines up
        /// across the groups.
        /// </summary>
        private static uint[] voltageModes = { 0x58, 0x52, 0x4E };

        /// <summary>
        /// Starts as the full CoreMaxTurboRatio list and is narrowed by each constructor run.
        /// PopulateRatioArray, ProposeRatioArray, PutActiveCoreRatiosInToBuckets and
        /// ActiveCoreRatiosIncreaseMonotonically index through it, so index i of a ratio array is
        /// _trlControlIds[i].
        /// </summary>
        private static uint[] _trlControlIds = ControlIdHelper.CoreMaxTurboRatio.ToArray();
        /// <summary>
        /// Holds the full ProcessorCoreRatioLimit list until a constructor trims it; within this
        /// class only GetPerCoreRatios reads it.
        /// </summary>
        private static uint[] _perCoreRatioControlIds = ControlIdHelper.ProcessorCoreRatioLimit.ToArray();
        /// <summary>
        /// Every key of GetControlIdToVRAddressDictionary is one of these ids. That is why
        /// EnsureSameDomainControlsHaveSameValue and IccMaxesAreHomogenousAcrossVRs group them by
        /// VR address read from the mailbox rather than by mailbox domain.
        /// </summary>
        private static readonly uint[] _iccMaxControlIds = { 0x67, 0x68, 0x69, 0x66, 0x6A };

        /// <summary>
        /// ResolveDependencies runs these in list order, and each one sees the changes made by
        /// those before it. For example, SetPackageVoltageModeToSafeValue runs before
        /// DisableVoltageControlsBasedOnValues, which reads the mode values it may have zeroed.
        /// ActiveCoreRatiosAffectNoviceTuning likewise runs before NoviceRatioAffectsOtherRatios.
        /// Reordering entries changes the results.
        /// </summary>
        private readonly List<Action<IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, IPlatformInformation, IOcMailboxAccess>> dependencyResolvers = new List<Action<IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, IPlatformInformation, IOcMailboxAccess>>
        {
            ActiveCoreRatiosIncreaseMonotonically,
            PowerLimit1LessThanPowerLimit2,
            IccMaxesAreHomogenousAcrossVRs,
            CacheRatioUVP,
            GraphicsRatioUVP,
            TurboEnable,
            TdpShortDisableDisablesDependentControls,
            PerEfficientCoreRatiosTileEqualization,
            PerCoreRatiosAffectActiveCoreRatios,
            ActiveCoreRatiosAffectNoviceTuning,
            NoviceRatioAffectsOtherRatios,
            AVXRatio,
            PackageModeVoltageAffectsPerCoreVoltage,
            PerCoreVoltageAffectsPackageModeVoltage,
            SetPackageVoltageModeToSafeValue,
            PutActiveCoreRatiosInToBuckets,
            ActiveRatiosAffectThermalVelocityBoost,
            ActiveEfficientCoreRatiosIncreaseMonotonically,
            PerEfficientCoreRatiosAffectActiveCoreRatios,
            OCTVBTemperatureAndEnabledDependencies,
            TVBPerCCPOffsetsAreTheSame,
            ActiveEfficientCoreRatiosAffectNoviceTuning,
            NoviceEfficientRatioAffectsOtherRatios,
            DisableVoltageControlsBasedOnValues,
            UpdateFrequencyDependentXMPControls,
            DualBclkCanBeLinked,
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public DependencyResolution(IPlatformInformation platformInformation, PlatformDetection.IPlatformDetect platformDetection, IOcMailboxAccess mailboxAccess)
        {
            // platformDetection is only checked here and is not stored or used afterwards.
            Contract.Assert(platformInformation != null, "platformInformation must not be null");
            Contract.Assert(platformDetection != null, "platformDetection must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");

            this.platformInformation = platformInformation;
            this.mailboxAccess = mailboxAccess;

            try
            {
                // Keeps only the first NumPhysicalPCores ids, so with 6 cores ids 0 to 5 of each
                // list remain. The checked cast throws when the core count does not fit in an int.
                // This line fails first, so the catch logs and leaves both arrays unchanged.
                _trlControlIds = ControlIdHelper.CoreMaxTurboRatio.Take(checked((int)this.platformInformation.NumPhysicalPCores)).ToArray();
                _perCoreRatioControlIds = ControlIdHelper.ProcessorCoreRatioLimit.Take(checked((int)this.platformInformation.NumPhysicalPCores)).ToArray();
            }
            catch (Exception ex)
            {
                Log.LogInformation("Error filtering out unwanted Active cores/ Per Cores, Voltage Offset and Voltage Target controls from pre defined array list " + ex.Message);
            }

            //Remove the controls of OC_VOLTAGE_VR_INTERFACE control pointer in the per-core domains for FIVR platform.
            if (this.platformInformation.ProcessorConstants.SupportsFIVR)
            {
                // Except also drops duplicates. Because the arrays are static, the removal
                // persists across instances, and a later FIVR construction finds the ids already
                // gone and leaves the arrays as they are.
                voltageOverride = voltageOverride.Except(new uint[] { 0x4d }).ToArray();
                votageTargets = votageTargets.Except(new uint[] { 0x4f }).ToArray();
                voltageModes = voltageModes.Except(new uint[] { 0x4e }).ToArray();
            }

        }
        /// <summary>
        /// Performs four mailbox reads per call, so callers build the table once and reuse it. Only
        /// these four domains are keys, so a FirstOrDefault lookup for Uncore, Atom or Ring yields
        /// the default pair, whose Value is 0.
        /// </summary>
        public static Dictionary<MailboxDomain, uint> GetMailboxDomainToAddressDictionary(IOcMailboxAccess mailboxReader)
        {
            return new Dictionary<MailboxDomain, uint>(){
                    { MailboxDomain.SystemAgent, mailboxReader.ReadMailboxValue(0x3E, true) },  // System Agent
                    { MailboxDomain.IntelProcessorCore, mailboxReader.ReadMailboxValue(0x3C, true) },  // Intel Processor Core
                    { MailboxDomain.IntelGraphics, mailboxReader.ReadMailboxValue(0x3F, true) },  // Intel Graphics
                    { MailboxDomain.Cache, mailboxReader.ReadMailboxValue(0x3D, true) }   // Cache
                };
        }
        /// <summary>
        /// Maps each ICC max id to a value read from the mailbox; two ids count as sharing a VR
        /// when their reads return the same value. Each call performs five reads.
        /// </summary>
        public static Dictionary<uint, uint> GetControlIdToVRAddressDictionary(IOcMailboxAccess mailboxReader)
        {
            return new Dictionary<uint, uint>(){
                    { 0x67, mailboxReader.ReadMailboxValue(0x3B, true) },
                    { 0x68, mailboxReader.ReadMailboxValue(0x3C, true) },
                    { 0x69, mailboxReader.ReadMailboxValue(0x3D, true) },
                    { 0x66, mailboxReader.ReadMailboxValue(0x3E, true) },
                    { 0x6A, mailboxReader.ReadMailboxValue(0x3F, true) }
                };
        }

        /// <summary>
        /// Builds proposals that give every control sharing the same voltage regulator address
        /// the value proposed for the first matching control of its group.
        /// </summary>
        public static List<TuningProposal> EnsureSameDomainControlsHaveSameValue(IReadOnlyList<TuningProposal> tuningProposalList)
        {
            // The list stays empty for null or empty input. It also keeps any entries already
            // added if an exception stops the scan part way.
            List<TuningProposal> dependentApplicationPersistenceProposal = new List<TuningProposal>();
            try
            {
                if (tuningProposalList != null && tuningProposalList.Count != 0)
                {
                    // Both lookup tables and the mailbox accessor are created lazily on first
                    // need, so an input with no proposed pair of related ids reads no hardware.
                    Dictionary<MailboxDomain, uint> mailboxReader = null;
                    Dictionary<uint, uint> controlIdToVrAddressDictionary = null;
                    IOcMailboxAccess mailboxAccess = null;

                    List<uint[]> domainControlIdArray = new List<uint[]>();

                    // Groups are scanned in this order, each independently. Membership comes from
                    // the static arrays as the constructor left them, so on FIVR platforms the
                    // removed ids are never paired.
                    domainControlIdArray.Add(voltageOverride);
                    domainControlIdArray.Add(votageTargets);
                    domainControlIdArray.Add(voltageModes);
                    domainControlIdArray.Add(_iccMaxControlIds);

                    foreach (uint[] controlIdArray in domainControlIdArray)
                    {
                        foreach (var firstMatch in controlIdArray)
                        {
                            // The code treats a found proposal with ControlId 0 as absent, which
                            // is how a default result of FirstOrDefault is recognized here.
                            TuningProposal primaryControl = tuningProposalList.FirstOrDefault(x => x.ControlId == firstMatch);
                            if (!primaryControl.Equals(null) && (primaryControl.ControlId != 0x00))
                            {
                                foreach (var dependentControlId in controlIdArray)
                                {
                                    // Pairs the primary with every other id of the same group that
                                    // is also present in the proposal list.
                                    if (firstMatch != dependentControlId)
                                    {
                                        TuningProposal dependentControl = tuningProposalList.FirstOrDefault(x => x.ControlId == dependentControlId);
                                        if (!dependentControl.Equals(null) && (dependentControl.ControlId != 0x00))
                                        {
                                            uint primaryControlAddress = 0x00;
                                            uint dependentControlAddress = 0x00;
                                            if (mailboxAccess == null)
                                            {
                                                // This static method resolves the accessor from IoC
                                                // rather than from an instance field, so IoC has to
                                                // be able to supply IOcMailboxAccess when a pair is
                                                // found.
                                                mailboxAccess = IoC.Resolve<IOcMailboxAccess>();
                                            }
                                            // SequenceEqual against _iccMaxControlIds tells the
                                            // ICC group apart from the three voltage groups, which
                                            // are matched by domain address instead.
                                            if (controlIdArray.SequenceEqual(_iccMaxControlIds))
                                            {
                                                if (controlIdToVrAddressDictionary == null)
                                                {
                                                    controlIdToVrAddressDictionary = GetControlIdToVRAddressDictionary(mailboxAccess);
                                                }
                                                // Both ids are keys of this table, so each lookup
                                                // returns the value read for that id.
                                                primaryControlAddress = controlIdToVrAddressDictionary.FirstOrDefault(u => u.Key == primaryControl.ControlId).Value;
                                                dependentControlAddress = controlIdToVrAddressDictionary.FirstOrDefault(u => u.Key == dependentControlId).Value;
                                            }
                                            else
                                            {
                                                if (mailboxReader == null)
                                                {
                                                    mailboxReader = GetMailboxDomainToAddressDictionary(mailboxAccess);
                                                }
                                                // Voltage ids are first mapped to a mailbox domain.
                                                // Ids mapped to Uncore, Atom or Ring get address 0
                                                // here, and the nonzero check below then keeps them
                                                // from being paired.
                                                var primaryControlDomain = GetControlMailboxDomain(primaryControl.ControlId);
                                                primaryControlAddress = mailboxReader.FirstOrDefault(u => u.Key == primaryControlDomain).Value;
                                                var dependentControlDomain = GetControlMailboxDomain(dependentControlId);
                                                dependentControlAddress = mailboxReader.FirstOrDefault(u => u.Key == dependentControlDomain).Value;
                                            }
                                            // Example: 0x51 is proposed at 1.20 and 0x4D at 1.10,
                                            // and 0x02 is not proposed. If both domains read the
                                            // same nonzero address, a proposal setting 0x4D to
                                            // 1.20 is added. The input list itself is not
                                            // modified.
                                            if (primaryControlAddress != 0 && primaryControlAddress == dependentControlAddress)
                                            {
                                                dependentApplicationPersistenceProposal.Add(new TuningProposal
                                                {
                                                    ControlId = dependentControl.ControlId,
                                                    ProposedValue = primaryControl.ProposedValue
                                                });
                                                Log.LogInformation("Resolve Application Persistence dependency -> control ID - " + dependentControl.ControlId + ", Proposed Value = " + dependentControl.ProposedValue+ ", but using boot Value = " +primaryControl.ProposedValue+" instead");
                                            }
                                        }
                                    }
                                }
                                // Only the first proposed id of a group, in array order, acts as
                                // the primary. The break ends the group's scan, so later ids are
                                // never used as sources even when their values differ.
                                break;
                            }
                        }


                    }


                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from mailbox reads or IoC resolution, is logged and
                // swallowed, and the partial list collected so far is returned.
                Log.LogInformation("Exception caught while resolving application persistence dependencies : " + ex.Message);
            }
            return dependentApplicationPersistenceProposal;
        }

        /// <summary>
        /// Resolve Dependencies
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")]
        public IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal)
        {
            List<DependencyItem> dependentProposals = new List<DependencyItem>();
            // This snapshot is taken before any resolver runs. The copies are separate objects
            // holding value-type properties, so the later in-place edits to tuningState controls
            // do not reach them.
            List<ProposableTuningControl> originalTuningState = tuningState.Select(v => CopyComparableTuningControls(v)).ToList();
            Log.LogInformation("Resolving dependencies for the following tuning proposal:");
            // Only logs the request. The same tuningProposal sequence, unchanged, is then passed
            // to every resolver.
            foreach (TuningProposal proposal in tuningProposal)
            {

                Log.LogInformation(" {0} : {1}", ControlIdHelper.ControlIdToString(proposal.ControlId), proposal.ProposedValue);
            }

            Log.LogInformation("Starting resolvers...");
            foreach (var dependencyResolver in dependencyResolvers)
            {
                Log.LogInformation("Running Resolver: " + dependencyResolver.Method.Name);
                // Each resolver edits ProposableTuningControl objects reached through tuningState
                // and returns nothing. The loop below reads the results back through the same
                // sequence.
                dependencyResolver(tuningState, tuningProposal, platformInformation, mailboxAccess);
            }

            foreach (ProposableTuningControl originalControl in originalTuningState)
            {

                // Matches by ControlId. A control in the snapshot that is no longer found in
                // tuningState produces no item.
                ProposableTuningControl proposedControl = tuningState.FirstOrDefault(v => v.ControlId == originalControl.ControlId);
                if (proposedControl != null)
                {
                    
                    // A control counts as changed only when Proposed or Enabled differs from the
                    // snapshot; other property changes, such as RebootRequired, are not reported.
                    // A control that one resolver changes and a later one restores yields no item.
                    if (proposedControl.Proposed.Equals(originalControl.Proposed) == false || proposedControl.Enabled != originalControl.Enabled)
                    {
                        dependentProposals.Add(new DependencyItem
                        {
                            ControlId = proposedControl.ControlId,
                            Value = proposedControl.Proposed,
                            Enabled = proposedControl.Enabled
                        });
                    }

                }
            }
            // Each item carries the final Proposed and Enabled values. An empty list means no
            // resolver changed anything that this comparison sees.
            return dependentProposals;
        }

        /// <summary>
        /// Copies the control, setting certain properties to undefined so future comparisons are able to tell
        /// if the value has changed.
        /// </summary>
        static internal ProposableTuningControl CopyComparableTuningControls(ProposableTuningControl control)
        {
            // Copies five properties. ResolveDependencies later compares only Proposed and Enabled
            // against this copy.
            ProposableTuningControl returnControl = new ProposableTuningControl
            {
                ControlId = control.ControlId,
                Default = control.Default,
                Proposed = control.Proposed,
                Enabled = control.Enabled,
                Settable = control.Settable
            };
            
            
            return returnControl;
        }

        /// <summary>
        /// These are the decimal encodings of on and off used across the resolvers: 1 and 0.
        /// </summary>
        static readonly decimal EnabledValue = 1.0M;
        static readonly decimal DisabledValue = 0M;

        /// <summary>
        /// Unlike AdjustProposal, this always writes both fields and accepts any value, including
        /// -1. It logs only when something actually changes.
        /// </summary>
        static private void SetEnabled(ProposableTuningControl control, decimal newValue, bool isEnabled)
        {
            if (control != null)
            {
                if (control.Proposed.Equals(newValue) == false || control.Enabled != isEnabled)
                {
                    Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} P:{1}->{2} En:{3}->{4}", ControlIdHelper.ControlIdToControlName(control.ControlId), control.Proposed, newValue, control.Enabled, isEnabled));
                }
                control.Proposed = newValue;
                control.Enabled = isEnabled;
            }
        }

        /// <summary>
        /// Applies the flag to each id in turn; ids with no control in the state are skipped by the
        /// single-id overload.
        /// </summary>
        static private void EnableControl(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds, bool isEnabled)
        {
            foreach (uint controlId in controlIds)
            {
                EnableControl(tuningState, controlId, isEnabled);
            }
        }

        static private void EnableControl(IEnumerable<ProposableTuningControl> tuningState, uint controlId, bool isEnabled)
        {
            ProposableTuningControl control = tuningState.FirstOrDefault(v => v.ControlId == controlId);

            EnableControl(control, isEnabled);
        }

        static private void EnableControl(ProposableTuningControl control, bool isEnabled)
        {
            if (control != null)
            {
                // When Enabled already equals the requested flag, nothing is logged and Proposed
                // is not touched.
                if (control.Enabled != isEnabled)
                {
                    Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} En:{1}->{2}", ControlIdHelper.ControlIdToControlName(control.ControlId), control.Enabled, isEnabled));
                    control.Enabled = isEnabled;

                    // A control being disabled while its proposal differs from its active value is
                    // handled specially. Only the two ids below are reverted to Active, and only
                    // when their proposal also differs from Default. Any other control keeps its
                    // pending proposal, and a warning is logged.
                    if(isEnabled == false && control.Proposed.Equals(control.Active) == false)
                    {
                        // These two ratio ids are the ones RatioUVPHelper disables through
                        // CacheRatioUVP and GraphicsRatioUVP, so an under-volt lock also drops a
                        // pending ratio change back to the active ratio.
                        if (control.Proposed.Equals(control.Default) == false && (control.ControlId == ControlIdHelper.RingRatioLimit || control.ControlId == 0x3B))
                        {
                            Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} P:{1}->{2}",
                                ControlIdHelper.ControlIdToControlName(control.ControlId), control.Proposed,
                                control.Active));
                            control.Proposed = control.Active;
                        }
                        else
                        {
                            Log.LogWarning(String.Format("Control {0} disabled in DependencyResolution with Proposed value {1} and Active value {2}",
                                ControlIdHelper.ControlIdToControlName(control.ControlId), control.Proposed,
                                control.Active));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolve Dependencies, adjusting the At Boot values, ignoring the Base values
        /// </summary>
        static internal void SetEnabledAtBoot(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds, bool isEnabled)
        {
            // Ids absent from the state are skipped one by one, so a list longer than the
            // platform's core count needs no trimming.
            foreach (uint controlId in controlIds)
            {
                SetEnabledAtBoot(tuningState, controlId, isEnabled);
            }
        }

        /// <summary>
        /// Resolve Dependencies, adjusting the At Boot values, ignoring the Base values
        /// </summary>
        static internal void SetEnabledAtBoot(IEnumerable<ProposableTuningControl> tuningState, uint controlId, bool isEnabled)
        {
            ProposableTuningControl control = tuningState.FirstOrDefault(v => v.ControlId == controlId);

            if (control != null)
            {
                // This condition only decides whether to log. Proposed is reset to AtBoot and
                // Enabled is set every time the control exists.
                if (control.Proposed.Equals(control.AtBoot) == false || control.Enabled != isEnabled)
                {
                    Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} P:{1}->{2} En:{3}->{4}", ControlIdHelper.ControlIdToControlName(controlId), control.Proposed, control.AtBoot, control.Enabled, isEnabled));
                }
                
                control.Proposed = control.AtBoot;
                control.Enabled = isEnabled;
            }
        }



        /// <summary>
        /// Resolve Dependencies, adjusting the at Base values, not the At Boot values
        /// </summary>
        static internal void SetEnabledDefault(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds, bool isEnabled)
        {
            foreach (uint controlId in controlIds)
            {
                // Each id is reset to its Default rather than its AtBoot value; ids without a
                // control are skipped.
                SetEnabledDefault(tuningState, controlId, isEnabled);

            }
        }

        /// <summary>
        /// Resolve Dependencies, adjusting the at Base values, not the At Boot values
        /// </summary>
        static internal void SetEnabledDefault(IEnumerable<ProposableTuningControl> tuningState, uint controlId, bool isEnabled)
        {
            ProposableTuningControl control = tuningState.FirstOrDefault(v => v.ControlId == controlId);

            if (control != null)
            {
                // Follows the same pattern as SetEnabledAtBoot, but Proposed returns to Default.
                // Again the check only controls logging.
                if (control.Proposed.Equals(control.Default) == false || control.Enabled != isEnabled)
                {
                    Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} P:{1}->{2} En:{3}->{4}", ControlIdHelper.ControlIdToControlName(controlId), control.Proposed, control.Default, control.Enabled, isEnabled));
                }
                control.Proposed = control.Default;
                control.Enabled = isEnabled;
            }
        }

        static internal decimal[] PopulateRatioArray(IEnumerable<ProposableTuningControl> tuningState)
        {
            // The array is sized for every id in _trlControlIds. The loop stops at the first id
            // missing from the state. With 8 ids and controls only for the first 6, the result has
            // 6 entries, and any control after the gap is ignored.
            decimal[] ratioArray = new decimal[_trlControlIds.Length];

            int ratioCount = 0;
            for (ratioCount = 0; ratioCount < _trlControlIds.Length; ratioCount++)
            {
                ProposableTuningControl control = tuningState.FirstOrDefault(v => v.ControlId == _trlControlIds[ratioCount]);
                if (control == null)
                {
                    break;
                }

                ratioArray[ratioCount] = control.Proposed;
            }

            //Trim extra entries left over from where it exited the loop prematurely
            decimal[] returnArray = new decimal[ratioCount];
            Array.Copy(ratioArray, returnArray, ratioCount);
            return returnArray;
        }

        static internal void AdjustProposal(ProposableTuningControl control, decimal newValue)
        {
            // Skips null controls, unchanged values and -1, which the resolvers use as an
            // undefined marker. Callers rely on this: proposing -1 to a TVB offset leaves the
            // offset as it was.
            if (control != null && control.Proposed.Equals(newValue) == false && !newValue.Equals(-1)) // means undefined
            {
                Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} P:{1}->{2}", ControlIdHelper.ControlIdToControlName(control.ControlId), control.Proposed, newValue));
                control.Proposed = newValue;
            }
        }

        static internal void ProposeRatioArray(IEnumerable<ProposableTuningControl> tuningState, decimal[] ratioArray)
        {
            // ratioArray[i] is written to the control for _trlControlIds[i], so ratioArray must
            // not be longer than _trlControlIds.
            for (int ratioCount = 0; ratioCount < ratioArray.Length; ratioCount++)
            {
                var control = tuningState.FirstOrDefault(v => v.ControlId == _trlControlIds[ratioCount]);
                if (control != null)
                {
                    var supportedValues = control.SupportedValues.ToList();

                    if (supportedValues == null)
                    {
                        break;
                    }

                    // A value missing from SupportedValues is replaced by the largest supported
                    // value, not the nearest one. With supported values 40 to 50, both 52 and 47.5
                    // become 50.
                    if (supportedValues.Contains(ratioArray[ratioCount]))
                    {
                        AdjustProposal(control, ratioArray[ratioCount]);
                    }
                    else
                    {
                        AdjustProposal(control, supportedValues.Max());
                    }
                }
            }
        }

        static internal void ProposeRatioArrayRebootProperty(IEnumerable<ProposableTuningControl> tuningState, decimal[] ratioArray)
        {
            // Sets RebootRequired on each ratio control up to the array's length, whatever the
            // ratio values are. The log line is written even when the flag was already true.
            for (int ratioCount = 0; ratioCount < ratioArray.Length; ratioCount++)
            {
                ProposableTuningControl control = tuningState.FirstOrDefault(v => v.ControlId == _trlControlIds[ratioCount]);
                if (control != null)
                {   
                    Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} RebootRequired:{1}->true", ControlIdHelper.ControlIdToControlName(control.ControlId), control.RebootRequired));
                    control.RebootRequired = true;
                }
            }
        }

        /// <summary>
        /// Makes the ratios non-increasing around the changed index: items below it are raised to it, items above it are capped at it.
        /// </summary>
        static internal bool EnforceRatioArray(decimal[] ratioArray, uint lowestProposedIndex)
        {
            // Arrays with fewer than two entries have no order to enforce. lowestProposedIndex has
            // to be below Length, since both loops index from it.
            if (ratioArray.Length < 2)
            {
                return false;
            }

            bool returnValue = false;

            //make sure items below the changed one are not less than it
            for (uint ratioCount = lowestProposedIndex; ratioCount != 0; ratioCount--)
            {
                // Walks down from the changed index. With a uint, the != 0 test stops before index
                // 0 so that ratioCount - 1 stays valid. Each raise carries on to the next lower
                // entry, so one high value lifts everything below it.
                if (ratioArray[ratioCount - 1] < ratioArray[ratioCount])
                {
                    ratioArray[ratioCount - 1] = ratioArray[ratioCount];
                    returnValue = true;
                }
            }

            //make sure items above the changed one are not greater than it
            for (uint ratioCount = lowestProposedIndex; ratioCount < ratioArray.Length - 1; ratioCount++)
            {
                // Example: [40,42,45,41] with index 2 becomes [45,45,45,41] after the downward
                // pass. The upward pass caps 41 only if it exceeds 45, so it stays, and the method
                // returns true.
                if (ratioArray[ratioCount + 1] > ratioArray[ratioCount])
                {
                    ratioArray[ratioCount + 1] = ratioArray[ratioCount];
                    returnValue = true;
                }
            }

            // True when any entry changed, which is the signal callers use to push the array back
            // with ProposeRatioArray.
            return returnValue;
        }


        static internal void PerCoreRatiosAffectActiveCoreRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Note the argument order. CoreMaxTurboRatio goes into the base method's fourth
            // parameter and ProcessorCoreRatioLimit into its fifth. Proposals to
            // ProcessorCoreRatioLimit ids therefore drive changes to the first CoreMaxTurboRatio
            // control.
            var perCoreControlIds = ControlIdHelper.CoreMaxTurboRatio;
            var activeCoreControlIds = ControlIdHelper.ProcessorCoreRatioLimit;

            PerCoreRatiosAffectActiveCoreRatiosBase(tuningState, tuningProposal, platformInfo, perCoreControlIds, activeCoreControlIds);
        }

        static internal void PerEfficientCoreRatiosTileEqualization(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Runs only on hybrid platforms; on other platforms the state is left untouched.
            if (platformInfo.IsHybridArchitecture)
            {
                IEnumerable<TuningProposal> resultProposals = new List<TuningProposal>(tuningProposal);

                // Atom cores are grouped by Tile in ascending tile order. Each core maps to the
                // EfficientCoreRatioLimits entry at its ArchPhysicalCoreIndex.
                IOrderedEnumerable<IGrouping<int, CoreInformation>> groups = platformInfo.Cores.Where(x => x.Arch == CoreArchitecture.Atom).GroupBy(x => x.Tile).OrderBy(x => x.Key);

                foreach (IGrouping<int, CoreInformation> group in groups)
                {
                    uint[] correspondingControlIds = group.Select(x => ControlIdHelper.EfficientCoreRatioLimits.ElementAt(x.ArchPhysicalCoreIndex)).ToArray();

                    IEnumerable<TuningProposal> correspondingProposals = tuningProposal.Where(x => correspondingControlIds.Contains(x.ControlId));
                    if (correspondingProposals.Any())
                    {
                        // Every control of a tile takes the lowest value proposed for that tile:
                        // proposals 40 and 38 on one tile set all its controls, proposed or not,
                        // to 38. The state is written directly, bypassing AdjustProposal, so
                        // nothing is logged and -1 is not filtered.
                        decimal minProposedValue = correspondingProposals.Select(x => x.ProposedValue).Min();
                        resultProposals = tuningProposal.Select(x => new TuningProposal()
                        {
                            ControlId = x.ControlId,
                            ProposedValue = correspondingControlIds.Contains(x.ControlId) ? minProposedValue : x.ProposedValue
                        });

                        foreach (ProposableTuningControl control in tuningState.Where(x => correspondingControlIds.Contains(x.ControlId)))
                        {
                            control.Proposed = minProposedValue;
                        }
                    }
                }
            }
        }

        static internal void PerEfficientCoreRatiosAffectActiveCoreRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            if (platformInfo.IsHybridArchitecture)
            {
                // Same argument order as the P-core resolver. EfficientCoreMaxTurboRatio fills the
                // base method's fourth parameter and EfficientCoreRatioLimits its fifth.
                var perCoreControlIds = ControlIdHelper.EfficientCoreMaxTurboRatio;
                var activeCoreControlIds = ControlIdHelper.EfficientCoreRatioLimits;

                PerCoreRatiosAffectActiveCoreRatiosBase(tuningState, tuningProposal, platformInfo, perCoreControlIds, activeCoreControlIds);
            }
        }

        /// <summary>
        /// PerCoreRatiosAffectActiveCoreRatios should only be called if Proposal proposes perCore Ratios
        /// </summary>
        static internal void PerCoreRatiosAffectActiveCoreRatiosBase(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IEnumerable<uint> activeCoreControlIds, IEnumerable<uint> perCoreControlIds)
        {
            // Either capability flag is enough for the resolver to run.
            var supportsPerCoreRatios = platformInfo.ProcessorConstants.SupportsPerCoreRatios || platformInfo.ProcessorConstants.SupportsFavoredCoreRatio;
            if (!supportsPerCoreRatios)
                return;

            // An empty id list is logged as an error and nothing is resolved.
            if (activeCoreControlIds.Count() == 0 || perCoreControlIds.Count() == 0)
            {
                Log.LogError("0 size list passed to PerCoreRatiosAffectActiveCoreRatiosBase");
                return;
            }

            // Proposals to perCoreControlIds ids drive the resolution; without any, there is
            // nothing to do.
            IEnumerable<TuningProposal> perCoreProposals = tuningProposal.Where(tp => perCoreControlIds.Contains(tp.ControlId));

            if (perCoreProposals.Count() == 0)
            {
                return;
            }

            //if active core ratios are being proposed, just skip dependency resolution entirely
            if (tuningProposal.Where(tp => activeCoreControlIds.Contains(tp.ControlId)).Any())
            {
                Log.LogInformation("Both active and per-core Ratios are proposed. Skipping PC->AC dependency resolution.");
                return;
            }

            //nothing to resolve while the per-core controls are disabled
            bool TurboIsEnabled = tuningState.Where(ts => perCoreControlIds.Contains(ts.ControlId)).FirstOrDefault().Enabled;
            if (TurboIsEnabled == false)
            {
                return;
            }

            var dorsRes = new Dictionary<uint, decimal>();
            decimal dorBase = 0;
            
            // dorBase ends as the ceiling of the largest proposal that exceeds its control's
            // Active value. Example: 45.5 over Active 44 gives 46, while 47 over Active 48 is
            // ignored, so the result is 46.
            foreach (var proposal in tuningProposal.Where(ptc => perCoreControlIds.Contains(ptc.ControlId)))
            {
                var dor = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == proposal.ControlId).FirstOrDefault();
                if (dor != null)
                {
                    if (dor.Active < proposal.ProposedValue)
                    {
                        if (proposal.ProposedValue > dorBase)
                        {
                            dorBase = Math.Ceiling(proposal.ProposedValue);
                        }
                    }
                }
            }

            // A dorBase of 0 means no proposal rose above its control's active value, so there is
            // nothing to lift.
            if (dorBase <= 0)
            {
                return;
            }

            // Only the first activeCoreControlIds entry is raised, and only when its proposal is
            // below dorBase. Later entries are left to other resolvers such as
            // ActiveCoreRatiosIncreaseMonotonically on the next run.
            var currentActiveDor = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == activeCoreControlIds.First()).FirstOrDefault();
            if (currentActiveDor != null)
            {
                if (currentActiveDor.Proposed < dorBase)
                {
                    dorsRes[currentActiveDor.ControlId] = dorBase;
                }
            }

            // User proposals are respected, so a target the user also proposed is left alone. Any
            // other value is snapped down to a supported one.
            ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), dorsRes);
        }

        /// <summary>
        /// Sets a package voltage mode to disabled when its voltage override is disabled.
        /// </summary>
        static internal void SetPackageVoltageModeToSafeValue(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            Dictionary<uint, decimal> myProposals = new Dictionary<uint, decimal>();
            // For each package voltage set, an override proposed as 0 forces that set's mode
            // proposal to 0.
            foreach (var voltageSet in ControlIdHelper.PackageVoltageControls)
            {
                ProposableTuningControl voltageMode = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == voltageSet.ModeId);
                ProposableTuningControl voltageOverride = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == voltageSet.OverrideId);
                if ((voltageMode != null) && (voltageOverride != null) && voltageOverride.Proposed.Equals(DisabledValue))
                {
                    myProposals.Add(((BravaRex.Common.TuningControlData)voltageMode).ControlId, DisabledValue);
                }
            }
            // With respectUserTuningProposals set to false, this zero wins even over a mode the
            // user proposed in the same request.
            ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), myProposals, false);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        static internal void PackageModeVoltageAffectsPerCoreVoltage(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            var supportsPerCoreVoltage = platformInfo.ProcessorConstants.SupportsPerCoreVoltage;
            if (!supportsPerCoreVoltage)
                return;

            // The code treats a FirstOrDefault result with ControlId 0 as not proposed.
            bool changedPackageMode = tuningProposal.FirstOrDefault(x => x.ControlId == 0x58).ControlId != 0;
            bool changedPackageOffset = tuningProposal.FirstOrDefault(x => x.ControlId == ControlIdHelper.CoreVoltageOffset).ControlId != 0;
            bool changedPackageOverride = tuningProposal.FirstOrDefault(x => x.ControlId == 0x02).ControlId != 0;

            // A proposal to any one of the three package controls is enough. After that, every
            // defined package value below is pushed to the cores, not only the proposed one.
            bool anyConstantsChanged = changedPackageMode || changedPackageOffset || changedPackageOverride;

            if (!anyConstantsChanged)
            {
                //no per-core voltages will update
                return;
            }


            var myProposals = new Dictionary<uint, decimal>();

            // 88 and 2 are the same ids as 0x58 and 0x02 checked above.
            var packageVoltageMode = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == 88);
            var packageVoltageOffset = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == ControlIdHelper.CoreVoltageOffset);
            var packageVoltageOverride = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == 2);


            //if a mode was proposed, the per core modes need to be updated
            if (null != packageVoltageMode && !packageVoltageMode.Proposed.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                // Every P-core and E-core mode control present in the state receives the package
                // mode. These lists are not trimmed by core count.
                foreach (var perCoreMode in tuningState.Where(x => ControlIdHelper.ProcessorCoreVoltageMode.Contains(((BravaRex.Common.TuningControlData)x).ControlId) || ControlIdHelper.EfficientCoreVoltageModes.Contains(((BravaRex.Common.TuningControlData)x).ControlId)))
                {
                    myProposals[((BravaRex.Common.TuningControlData)perCoreMode).ControlId] = packageVoltageMode.Proposed;
                }
            }


            //if an offset was proposed, the per core offset needs to change
            if (null != packageVoltageOffset && !packageVoltageOffset.Proposed.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                foreach (var perCoreOffset in tuningState.Where(x => ControlIdHelper.ProcessorCoreVoltageOffset.Contains(((BravaRex.Common.TuningControlData)x).ControlId) || ControlIdHelper.EfficientCoreVoltageOffsets.Contains(((BravaRex.Common.TuningControlData)x).ControlId)))
                {
                    // The package offset is scaled by 1000 relative to the per-core offsets,
                    // matching the conversion in ProposePackageFromPerCoreVoltageControls. For
                    // example, -50 becomes -0.050, rounded to three decimals.
                    var proposedWithConversion = Math.Round(packageVoltageOffset.Proposed / 1000, 3);
                    myProposals[((BravaRex.Common.TuningControlData)perCoreOffset).ControlId] = proposedWithConversion;
                }
            }

            //if an override was proposed, the per core overrides need to change
            if (null != packageVoltageOverride && !packageVoltageOverride.Proposed.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                foreach (var perCoreOverride in tuningState.Where(x => ControlIdHelper.ProcessorCoreVoltageOverride.Contains(((BravaRex.Common.TuningControlData)x).ControlId) || ControlIdHelper.EfficientCoreVoltageOverrides.Contains(((BravaRex.Common.TuningControlData)x).ControlId)))
                {
                    decimal newProposedVal = packageVoltageOverride.Proposed;
                    myProposals[((BravaRex.Common.TuningControlData)perCoreOverride).ControlId] = newProposedVal;
                }
            }


            // User proposals win here: a per-core control the user proposed in the same request
            // keeps its own value.
            ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), myProposals);
        }

        static internal void ApplyDependencyResolution(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> tuningProposalIds, Dictionary<uint, decimal> resolutionValues, bool respectUserTuningProposals = true)
        {
            foreach (var resolution in resolutionValues)
            {
                // With the flag set, any control that appears in tuningProposalIds is left
                // untouched, and the rejection is only logged.
                if (tuningProposalIds.Contains(resolution.Key) && respectUserTuningProposals)
                {
                    Log.LogInformation("Dependency Proposal Rejected {0} : {1} because {0} is already being proposed.", ControlIdHelper.ControlIdToString(resolution.Key), resolution.Value);
                }
                else
                {
                    var dependentControl = tuningState.FirstOrDefault(tc => ((BravaRex.Common.TuningControlData)tc).ControlId == resolution.Key);

                    if (dependentControl == null)
                    {
                        Log.LogInformation("Dependency Proposal Rejected {0} : {1} because {0} is null.", ControlIdHelper.ControlIdToString(resolution.Key), resolution.Value);
                    }
                    else
                    {
                        // Snaps the requested value down to a supported one. With supported values
                        // 30 to 50 in steps of 1, 46.5 becomes 46, and 20 becomes 30, the minimum.
                        decimal applicableValue;
                        decimal minValue = dependentControl.SupportedValues.Min();
                        if (resolution.Value <= minValue)
                        {
                            //use minimum value because proposal would be too low, or the control is disabled
                            applicableValue = minValue;
                        }
                        else
                        {
                            //figure out what the closest match less than or equal to the proposal would be
                            applicableValue = dependentControl.SupportedValues.Where(x => x <= resolution.Value).Max();
                        }

                        if (applicableValue.Equals(resolution.Value) == false)
                        {
                            Log.LogInformation("Value adjusted to {0}", applicableValue);
                        }

                        // AdjustProposal then drops unchanged values and -1, so a control that
                        // already matches is not logged as changed.
                        AdjustProposal(dependentControl, applicableValue);
                    }
                }
            }
        }



        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        static internal void PerCoreVoltageAffectsPackageModeVoltage(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            var supportsPerCoreVoltage = platformInfo.ProcessorConstants.SupportsPerCoreVoltage;
            if (!supportsPerCoreVoltage)
                return;

            Dictionary<uint, decimal> myProposals = new Dictionary<uint, decimal>();

            // E-core voltage proposals are excluded here and re-added below in tile-equalized
            // form, so the package values are derived from the equalized values.
            List<TuningProposal> relevantProposals = new List<TuningProposal>(tuningProposal.Where(x => !ControlIdHelper.EfficientCoreVoltageOffsets.Contains(x.ControlId) && !ControlIdHelper.EfficientCoreVoltageOverrides.Contains(x.ControlId) && !ControlIdHelper.EfficientCoreVoltageModes.Contains(x.ControlId)));


            // Enforces setting the per-core voltage controls of a tile group to the same value.
            relevantProposals.AddRange(EqualizePerCoreTileVoltage(ControlIdHelper.EfficientCoreVoltageOffsets, tuningState, tuningProposal, platformInfo, true));
            relevantProposals.AddRange(EqualizePerCoreTileVoltage(ControlIdHelper.EfficientCoreVoltageOverrides, tuningState, tuningProposal, platformInfo, true));
            // Modes take the lowest value in a tile, while offsets and overrides take the highest.
            // All three calls also write the equalized values straight into the state.
            relevantProposals.AddRange(EqualizePerCoreTileVoltage(ControlIdHelper.EfficientCoreVoltageModes, tuningState, tuningProposal, platformInfo, false));
            
            // Covers only sets for existing cores: the first NumPhysicalPCores P-core sets and the
            // first NumPhysicalECores E-core sets.
            var controlSets = ControlIdHelper.PerformanceCoreVoltageControls.Take((int)platformInfo.NumPhysicalPCores).Concat(ControlIdHelper.EfficientCoreVoltageControls.Take((int)platformInfo.NumPhysicalECores));
            foreach (var controlSet in controlSets)
            {
                var modeControl = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == controlSet.ModeId);
                var overrideControl = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == controlSet.OverrideId);
                // A per-core override proposed as 0 forces that core's mode to 0, the same rule
                // SetPackageVoltageModeToSafeValue applies to the package.
                if ((modeControl != null) && (overrideControl != null) && overrideControl.Proposed.Equals(DisabledValue))
                {
                    myProposals.Add(((BravaRex.Common.TuningControlData)modeControl).ControlId, DisabledValue);
                }
            }
            // The package mode (id 88), package offset and package override (id 2) are derived
            // from their per-core group only when a relevant proposal touches that group.
            ProposePackageFromPerCoreVoltageControls(ControlIdHelper.ProcessorCoreVoltageMode.Concat(ControlIdHelper.EfficientCoreVoltageModes), 88, tuningState, relevantProposals, myProposals);


            ProposePackageFromPerCoreVoltageControls(ControlIdHelper.ProcessorCoreVoltageOffset.Concat(ControlIdHelper.EfficientCoreVoltageOffsets), ControlIdHelper.CoreVoltageOffset, tuningState, relevantProposals, myProposals);


            ProposePackageFromPerCoreVoltageControls(ControlIdHelper.ProcessorCoreVoltageOverride.Concat(ControlIdHelper.EfficientCoreVoltageOverrides), 2, tuningState, relevantProposals, myProposals);


            // With the flag false, the passed ids play no part. Derived package values therefore
            // replace even package values the user proposed in the same request.
            ApplyDependencyResolution(tuningState, relevantProposals.Select(x => x.ControlId), myProposals, false);
        }

        private static IEnumerable<TuningProposal> EqualizePerCoreTileVoltage(IReadOnlyList<uint> efficientCoreVoltageOffsets, IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, bool chooseHighest)
        {
            // Tiles are visited in ascending order, and cores in group order within each tile. Ids
            // are taken from the list consecutively across tiles, so the list must follow the same
            // order and hold at least one id per Atom core.
            IOrderedEnumerable<IGrouping<int, CoreInformation>> groups = platformInfo.Cores.Where(x => x.Arch == CoreArchitecture.Atom).GroupBy(x => x.Tile).OrderBy(x => x.Key);

            List<TuningProposal> adjustedProposals = new List<TuningProposal>();

            int efficientCoreVoltageOffsetIndex = 0;
            foreach (IGrouping<int, CoreInformation> group in groups)
            {
                List<uint> tileGroupControlIds = new List<uint>();
                foreach (CoreInformation eCore in group)
                {
                    tileGroupControlIds.Add(efficientCoreVoltageOffsets.ElementAt(efficientCoreVoltageOffsetIndex));
                    ++efficientCoreVoltageOffsetIndex;
                }

                IEnumerable<TuningProposal> correspondingProposals = tuningProposal.Where(x => tileGroupControlIds.Contains(x.ControlId));
                IEnumerable<ProposableTuningControl> correspondingTuningState = tuningState.Where(x => tileGroupControlIds.Contains(x.ControlId));
                // A tile is changed only when some of its ids are proposed and some exist in the
                // state.
                if (correspondingProposals.Any() && correspondingTuningState.Any())
                {
                    decimal propagatedProposedValue;
                    if (chooseHighest)
                    {
                        // Example: proposals -0.05 and -0.08 on one tile give -0.05 with
                        // chooseHighest, and -0.08 without it.
                        propagatedProposedValue = correspondingProposals.Select(x => x.ProposedValue).Max();
                    }
                    else
                    {
                        propagatedProposedValue = correspondingProposals.Select(x => x.ProposedValue).Min();
                    }
                    

                    // A proposal is emitted for every id of the tile, including ids the user did
                    // not propose and ids missing from the state.
                    foreach (uint controlId in tileGroupControlIds)
                    {
                        adjustedProposals.Add(new TuningProposal
                        {
                            ControlId = controlId,
                            ProposedValue = propagatedProposedValue
                        });
                    }

                    foreach (ProposableTuningControl control in correspondingTuningState)
                    {
                        // This is a direct write, so there is no log line and no -1 filtering,
                        // unlike AdjustProposal.
                        control.Proposed = propagatedProposedValue;
                    }
                }
            }
            return adjustedProposals;
        }

        static private void ProposePackageFromPerCoreVoltageControls(IEnumerable<uint> perCoreControlIds, uint packageControlId, IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, Dictionary<uint, decimal> myProposals)
        {
            // Skipped unless some proposal targets an id of this per-core group.
            if (tuningProposal.Contains(tp => perCoreControlIds.Contains(tp.ControlId)))
            {
                // Collects the distinct Proposed values over every per-core control of the group
                // in the state. One shared value becomes the package proposal; any disagreement
                // yields TuningControlUndefinedValue.
                IEnumerable<decimal> proposalValues = tuningState.Where(x => perCoreControlIds.Contains(x.ControlId)).Select(x => x.Proposed).Distinct();

                decimal myProposal = proposalValues.Count() == 1 ? proposalValues.First() : (decimal)Constants.TuningControlUndefinedValue;


                var packageControl = tuningState.FirstOrDefault(x => ((BravaRex.Common.TuningControlData)x).ControlId == packageControlId);
                if (packageControl != null)
                {
                    decimal newProposal;
                    // Values below TuningControlDisabledValue are multiplied by 1000, and all
                    // others pass through unscaled. For example, -0.05 becomes -50.
                    if (((BravaRex.Common.TuningControlData)packageControl).ControlId == ControlIdHelper.CoreVoltageOffset && myProposal < (decimal)Constants.TuningControlDisabledValue)
                    {
                        //convert v to mv
                        newProposal = myProposal * 1000;
                    }
                    else
                    {
                        newProposal = myProposal;
                    }

                    // Uses indexer assignment, so a later write for the same package id replaces
                    // an earlier one.
                    myProposals[((BravaRex.Common.TuningControlData)packageControl).ControlId] = newProposal;
                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        static internal void PutActiveCoreRatiosInToBuckets(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Runs only on parts that bucket P-core ratios.
            if (!platformInfo.ProcessorConstants.SupportsPCoreBucketing)
            {
                return;
            }

            // Also runs only when the request touches a per-core ratio limit, a max turbo ratio or
            // the 0xD0000005 control.
            if (!tuningProposal.Contains(x => ControlIdHelper.ProcessorCoreRatioLimit.Contains(x.ControlId) || ControlIdHelper.CoreMaxTurboRatio.Contains(x.ControlId) ||
                0xD0000005 == x.ControlId))
            {
                return;
            }

            try
            {
                List<decimal> filteredList = new List<decimal>();
                var DORList = new List<decimal>();
                // DORList holds the Proposed ratio for each _trlControlIds entry, in order. A
                // missing control throws inside the try, and the failure is only logged.
                foreach (var control in _trlControlIds)
                {
                    var c = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == control);
                    DORList.Add(c.Proposed);
                }


                int maxBuckets = checked((int)platformInfo.ProcessorConstants.MaxTurboRatioBuckets);
                int numActiveCores = checked((int)platformInfo.NumPhysicalPCores);
                // bucketRanges[b] is the last 1-based core number of bucket b. Ten slots are
                // available.
                int[] bucketRanges = new int[10] { 1, 255, 255, 255, 255, 255, 255, 255, 255, 255 };

                int currentBucket = 0;

                // A new bucket starts wherever two neighboring ratios differ. Once maxBuckets - 1
                // boundaries exist, the last bucket is closed at numActiveCores, and the remaining
                // cores merge into it.
                for (int i = 1; i <= checked(numActiveCores - 1); i++)
                {
                    if (DORList[checked(i - 1)] != DORList[i])
                    {
                        bucketRanges[currentBucket] = i;
                        currentBucket = checked(currentBucket + 1);

                        if (currentBucket == checked(maxBuckets - 1))
                        {
                            bucketRanges[currentBucket] = numActiveCores;
                            break;
                        }
                    }
                }

                // Closes whichever bucket was still open when the loop ended.
                bucketRanges[currentBucket] = numActiveCores;

                // filteredList keeps the first value of each run of equal ratios, so its entries
                // line up with the buckets. For example, [50,50,48,48,48,46] gives [50,48,46].
                for (int i = 0; i < DORList.Count; i++)
                {
                    if (i == 0)
                    {
                        filteredList.Add(DORList[i]);
                    }
                    else
                    {
                        if (DORList[checked(i - 1)] != DORList[i])
                        {
                            filteredList.Add(DORList[i]);
                        }
                    }
                }


                var currentProposals = new Dictionary<uint, decimal>();


                //applying for each bucket
                int currentActiveDorCore = 1;
                // Example with 6 cores, maxBuckets 8 and the list above: the ranges start [2,5,6],
                // so cores 1-2 get 50, cores 3-5 get 48 and core 6 gets 46. With maxBuckets 2 and
                // [50,49,48], the ranges are [1,3], so core 1 gets 50 and cores 2-3 get 49.
                for (int currentBucketId = 1; currentBucketId <= maxBuckets; currentBucketId++)
                {
                    if (currentActiveDorCore > platformInfo.NumPhysicalPCores)
                    {
                        break;
                    }

                    for (int currentDorCoreId1 = currentActiveDorCore; currentDorCoreId1 <= bucketRanges[checked(currentBucketId - 1)]; ++currentDorCoreId1)
                    {
                        // Indexes CoreMaxTurboRatio directly by core number minus one.
                        uint dorDynControl = ControlIdHelper.CoreMaxTurboRatio[checked(currentDorCoreId1 - 1)];

                        var control = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == dorDynControl);

                        // Picks the highest supported value not above the bucket's ratio, so an
                        // already supported ratio is kept as is.
                        currentProposals[dorDynControl] = control.SupportedValues.Where(v => v <= filteredList[checked(currentBucketId - 1)]).Max();

                        currentActiveDorCore = checked(currentActiveDorCore + 1);
                    }
                }

                // With the flag false, bucketed values replace even ratios the user proposed
                // directly.
                ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), currentProposals, false);
            }
            catch (Exception ex)
            {
                // A failure before ApplyDependencyResolution, such as a checked overflow or a
                // missing control, is logged and leaves every control unchanged.
                Log.LogInformation("Error while TRL dependency" + ex.Message);
            }
        }

        static internal void ActiveCoreRatiosAffectNoviceTuning(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            var newProposals = new Dictionary<uint, decimal>();

            // Proposed values of every CoreMaxTurboRatio control in the state, without trimming to
            // the core count.
            IEnumerable<decimal> activeCoreRatioValues = tuningState.Where(tc => ControlIdHelper.CoreMaxTurboRatio.Contains(((BravaRex.Common.TuningControlData)tc).ControlId)).Select(tc => tc.Proposed);
            if (activeCoreRatioValues.Count() > 0)
            {
                decimal lowestProposedRatio = activeCoreRatioValues.Min();
                // The 0xD0000005 control follows the lowest ratio: [52,50,48] sets it to 48. The
                // value is snapped to a supported one and skipped when the user proposes
                // 0xD0000005 directly.
                newProposals[0xD0000005] = lowestProposedRatio;

                ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), newProposals);
            }
        }

        static internal void ActiveEfficientCoreRatiosAffectNoviceTuning(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            var newProposals = new Dictionary<uint, decimal>();

            IEnumerable<decimal> activeCoreRatioValues = tuningState.Where(tc => ControlIdHelper.EfficientCoreMaxTurboRatio.Contains(((BravaRex.Common.TuningControlData)tc).ControlId)).Select(tc => tc.Proposed);
            if (activeCoreRatioValues.Count() > 0)
            {
                decimal lowestProposedRatio = activeCoreRatioValues.Min();
                // Same rule for the efficient-core ratios and the 0xD0000006 control.
                newProposals[0xD0000006] = lowestProposedRatio;

                ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), newProposals);
            }
        }


        static internal void ChangeTVBState(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal)
        {
            List<uint> tvbDependent = ControlIdHelper.CoreMaxTurboRatio.Concat(ControlIdHelper.EfficientCoreMaxTurboRatio).Concat(ControlIdHelper.ProcessorCoreRatioLimit).Concat(ControlIdHelper.EfficientCoreRatioLimits).ToList();
            foreach (TuningProposal proposal in tuningProposal)
            {
                // The first proposal for RingRatioLimit sets control 0x2710 to 1, and the break
                // stops there. Proposals to other ids have no effect in this method.
                if (proposal.ControlId == ControlIdHelper.RingRatioLimit)
                {
                    var configTdp = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x2710);
                    if ((configTdp != null) && (((BravaRex.Common.TuningControlData)configTdp).ControlId != 0))
                    {
                        AdjustProposal(configTdp, 1);
                    }
                    break;
                }
            }
        }

        static internal void ActiveRatiosAffectThermalVelocityBoost(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Skipped entirely on processors without thermal velocity boost support.
            if (platformInfo.ProcessorConstants.SupportsThermalVelocityBoost)
            {
                ChangeTVBState(tuningState, tuningProposal);
            }
        }

        /// <summary>
        /// Enables each voltage mode control only while its voltage override is set.
        /// If any voltage mode is enabled or undefined, the CoreVFPointVoltageOffset controls are disabled, otherwise they are enabled.
        /// </summary>
        static internal void DisableVoltageControlsBasedOnValues(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {

            // Package sets come first, then per-core sets for existing P-cores and E-cores. Each
            // set is handled independently, and the flag below only latches to true.
            var controlSets = ControlIdHelper.PackageVoltageControls.Concat(ControlIdHelper.PerformanceCoreVoltageControls.Take((int)platformInfo.NumPhysicalPCores)).Concat(ControlIdHelper.EfficientCoreVoltageControls.Take((int)platformInfo.NumPhysicalECores));

            bool anyProposedVoltageOffsets = false;
            foreach (var controlSet in controlSets)
            {
                // Enable Core / Atom VM Mode if Core / Atom Voltage Override is not disabled
                var voltageOverride = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == controlSet.OverrideId);
                var modeControl = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == controlSet.ModeId);
                if ((voltageOverride != null) && (modeControl != null))
                {
                    decimal proposedVoltageOverride = voltageOverride.Proposed;

                    // An override proposed as 0 or as undefined disables its mode control; any
                    // other value, such as 1.25, enables it.
                    bool shouldEnableModeControl = proposedVoltageOverride.Equals(DisabledValue) == false && proposedVoltageOverride.Equals((decimal)Constants.TuningControlUndefinedValue) == false;
                    EnableControl(modeControl, shouldEnableModeControl);
                }

                // Check if any voltage mode is enabled or undefined
                if (anyProposedVoltageOffsets == false && (modeControl != null))
                {
                    decimal proposedVoltageOffset = modeControl.Proposed;
                    // Once true, the flag stays true. Mode values are read as proposed, even for a
                    // mode that was just disabled above.
                    anyProposedVoltageOffsets = proposedVoltageOffset.Equals(EnabledValue) || proposedVoltageOffset.Equals((decimal)Constants.TuningControlUndefinedValue);
                }
            }

            if (anyProposedVoltageOffsets)
            {
                // if any voltage mode is enabled, disable CoreVFPointVoltageOffset controls
                EnableControl(tuningState, ControlIdHelper.CoreVFPointVoltageOffset, false);
            }
            else
            {
                // otherwise enable CoreVFPointVoltageOffset controls
                EnableControl(tuningState, ControlIdHelper.CoreVFPointVoltageOffset, true);
            }
        }

        static internal void UpdateFrequencyDependentXMPControls(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // The map is built once from the whole state, so each dependent control can find the
            // frequency control of its own slot and profile.
            var frequencyControls = getXMPFrequencyControls(tuningState);

            foreach (var control in tuningState)
            {
                if (ControlIdHelper.IsXmpControl(control.ControlId))
                {
                    var profile = ControlIdHelper.GetProfileFromXmpControlId(control.ControlId);
                    // Only profiles 3 and 4 are handled; other XMP controls are left alone.
                    if (ControlIdHelper.FrequencyDependentXMPControls.Contains(ControlIdHelper.GetControlFromXmpControlId(control.ControlId)) &&
                        ((profile == 3) ||
                         (profile == 4)
                        ))
                    {
                        // The indexer throws KeyNotFoundException when no frequency control exists
                        // for that slot and profile. The state must therefore carry one for every
                        // dependent control handled here.
                        var dependentControl = frequencyControls[new KeyValuePair<uint, uint>(ControlIdHelper.GetSlotFromXmpControlId(control.ControlId), profile)];

                        // A nonzero frequency keeps a settable control enabled with its proposal.
                        // A zero frequency, or a control that is not settable, is disabled and its
                        // proposal forced to 0, written directly without logging.
                        if (dependentControl.Proposed.Equals(0.0M) == false && control.Settable)
                        {
                            control.Enabled = true;
                        }
                        else
                        {
                            control.Enabled = false;
                            control.Proposed = 0.0M;
                        }
                    }
                }

            }
        }

        private static Dictionary<KeyValuePair<uint, uint>, ProposableTuningControl> getXMPFrequencyControls(IEnumerable<ProposableTuningControl> tuningState)
        {
            // The key is (slot, profile); a later control with the same key replaces the earlier
            // one.
            var returnDict = new Dictionary<KeyValuePair<uint, uint>, ProposableTuningControl>();
            foreach (var control in tuningState)
            {
                if (ControlIdHelper.IsXmpControl(control.ControlId))
                {
                    var profile = ControlIdHelper.GetProfileFromXmpControlId(control.ControlId);
                    if (ControlIdHelper.GetControlFromXmpControlId(control.ControlId) == ControlIdHelper.XmpControls.FrequencyControl &&
                        ((profile == 3) ||
                         (profile == 4)
                        ))
                    {
                        returnDict[new KeyValuePair<uint, uint>(ControlIdHelper.GetSlotFromXmpControlId(control.ControlId), profile)] = control;
                    }
                }
            }
            return returnDict;
        }

        static internal void RatioUVPHelper(uint ratioControlId, uint voltageOverrideControlId, IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo)
        {
            RatioUVPHelper(ratioControlId, new List<uint>() { voltageOverrideControlId }, tuningState, tuningProposal, platformInfo);
        }

        static internal void RatioUVPHelper(uint ratioControlId, List<uint> voltageOverrideControlIds, IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo)
        {
            // With under-volt protection off, the ratio's enable state is left as it is.
            if (!platformInfo.IsUnderVoltProtectionEnabled)
            {
                return;
            }
            IEnumerable<ProposableTuningControl> voltageOverrideControls = tuningState.Where(v => voltageOverrideControlIds.Contains(((BravaRex.Common.TuningControlData)v).ControlId));

            //GT or Cache ratio should be locked if any voltage override is 0                
            bool enableRatio = true;
            // The ratio stays enabled only if every listed override is enabled and not proposed as
            // 0. With no override controls in the state, it stays enabled.
            foreach (ProposableTuningControl voltageOverrideControl in voltageOverrideControls)
            {

                decimal proposedVoltageOverride = voltageOverrideControl.Proposed;
                enableRatio &= !proposedVoltageOverride.Equals(DisabledValue);
                enableRatio &= voltageOverrideControl.Enabled;
            }

            // When this disables the ratio, EnableControl reverts a pending ratio change to Active
            // for RingRatioLimit and 0x3B, the two ids the callers pass.
            EnableControl(tuningState, new[] { ratioControlId }, enableRatio);

        }

        static internal void GraphicsRatioUVP(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // GT Ratio should be locked based on Underclocking.GT Voltage Override
            List<uint> voltageOverrideControlIds = new List<uint>() { 0x51 };

            RatioUVPHelper(0x3B, voltageOverrideControlIds, tuningState, tuningProposal, platformInfo);
        }


        static internal void CacheRatioUVP(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Applies the same rule as GraphicsRatioUVP, here locking RingRatioLimit on the single
            // override 0x4D.
            RatioUVPHelper(ControlIdHelper.RingRatioLimit, 0x4D, tuningState, tuningProposal, platformInfo);
        }

        static internal void PowerLimit1LessThanPowerLimit2(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Runs when the request touches either limit or control 49, the control that
            // TdpShortDisableDisablesDependentControls watches.
            if (tuningProposal.Contains(v => v.ControlId == ControlIdHelper.Platform2Limit) || tuningProposal.Contains(v => v.ControlId == ControlIdHelper.Platform1Limit) || tuningProposal.Contains(v => v.ControlId == 49))
            {
                ProposableTuningControl packageShortPowerLimit = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == ControlIdHelper.Platform2Limit);
                ProposableTuningControl packageExtendedPowerLimit = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == ControlIdHelper.Platform1Limit);

                // Acts only when the Platform2Limit proposal is below the Platform1Limit proposal.
                if (packageShortPowerLimit != null && packageExtendedPowerLimit != null && packageShortPowerLimit.Proposed < packageExtendedPowerLimit.Proposed)
                {
                    //if proposing PL1 directly, set PL2, otherwise (for PL2 or TDP_SHORT) set PL1

                    if(tuningProposal.Contains( v => v.ControlId == ControlIdHelper.Platform2Limit) && packageShortPowerLimit.Enabled)
                    {
                        // Example: Platform1Limit at 125 and Platform2Limit proposed at 100, with
                        // Platform2Limit enabled. Platform1Limit drops to the largest supported
                        // value not above 100.
                        decimal updatedPL2 = packageExtendedPowerLimit.SupportedValues.Where(v => v <= packageShortPowerLimit.Proposed).Max();
                        AdjustProposal(packageExtendedPowerLimit, updatedPL2);
                    }
                    else
                    {
                        // Otherwise Platform2Limit is raised to the first supported value, in
                        // SupportedValues order, that is not below the Platform1Limit proposal.
                        decimal updatedPL1 = packageShortPowerLimit.SupportedValues.FirstOrDefault(v => v >= packageExtendedPowerLimit.Proposed);
                        AdjustProposal(packageShortPowerLimit, updatedPL1);
                    }
                }
            }
        }

        static internal void TdpShortDisableDisablesDependentControls(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            ProposableTuningControl configTdp = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 49);
            if (configTdp != null)
            {
                // Control 49 at 0 resets Platform2Limit to its Default and disables it. Any other
                // value only re-enables it and keeps its proposal.
                if (configTdp.Proposed.Equals(DisabledValue))
                {
                    SetEnabledDefault(tuningState, new uint[] { ControlIdHelper.Platform2Limit }, false);
                }
                else
                {
                    EnableControl(tuningState, new uint[] { ControlIdHelper.Platform2Limit }, true);
                }
            }
        }

        static internal void IccMaxesAreHomogenousAcrossVRs(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Without overclocking, every ICC control is reset to AtBoot and disabled, and no
            // hardware is read.
            if (!platformInfo.OverclockingIsEnabled)
            {
                SetEnabledAtBoot(tuningState, _iccMaxControlIds, false);
                return;
            }

            // Performs five mailbox reads on every run while overclocking is on.
            Dictionary<uint, uint> controlIdToVrAddress = GetControlIdToVRAddressDictionary(mailboxReader);
            foreach (TuningProposal proposal in tuningProposal)
            {
                // Each proposed ICC id copies its value onto every other ICC control whose VR
                // address matches. For example, 0x67 proposed at 200, with 0x68 on the same VR,
                // sets 0x68 to 200.
                if (_iccMaxControlIds.Contains(proposal.ControlId))
                {
                    uint proposalAddress = controlIdToVrAddress.FirstOrDefault(v => v.Key == proposal.ControlId).Value;

                    foreach (uint control in _iccMaxControlIds)
                    {
                        uint controlAddress = controlIdToVrAddress.FirstOrDefault(u => u.Key == control).Value;
                        ProposableTuningControl controlToTune = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == control);
                        if ((controlToTune != null) && (proposal.ControlId != control) && (controlAddress == proposalAddress) && platformInfo.OverclockingIsEnabled)
                        {
                            AdjustProposal(controlToTune, proposal.ProposedValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the four ids of one TVB threshold pair: two activation temperatures and their two
        /// ratio offsets.
        /// </summary>
        private class TvbControlIdSet
        {
            public uint Temp1Id;
            public uint Offset1Id;
            public uint Temp2Id;
            public uint Offset2Id;

            public TvbControlIdSet(uint temp1Id, uint offset1Id, uint temp2Id, uint offset2Id)
            {
                this.Temp1Id = temp1Id;
                this.Temp2Id = temp2Id;
                this.Offset1Id = offset1Id;
                this.Offset2Id = offset2Id;
            }
        }


        /// <summary>
        /// Adjusted temperature proposals, where -1 means no proposal for that threshold.
        /// </summary>
        private struct OCTVBTemperatureProposals
        {
            public decimal Temp1Proposal;
            public decimal Temp2Proposal;
        }

        

        private static List<TvbControlIdSet> CollateTVBIds()
        {
            var retList = new List<TvbControlIdSet>();
            // Builds one set per index from four parallel lists in each of three families. Each
            // companion list must be at least as long as its temperature list, since ElementAt
            // indexes it by position.
            for (int i = 0; i < ControlIdHelper.TVBTemperature.Count(); i++)
            {
                retList.Add(new TvbControlIdSet(ControlIdHelper.TVBTemperature.ElementAt(i),
                    ControlIdHelper.TVBRatioOffset.ElementAt(i),
                    ControlIdHelper.TVBTemperature2.ElementAt(i),
                    ControlIdHelper.TVBRatioOffset2.ElementAt(i)));
            }
            for (int i = 0; i < ControlIdHelper.ProcessorCoreTVBTemperature.Count(); i++)
            {
                retList.Add(new TvbControlIdSet(ControlIdHelper.ProcessorCoreTVBTemperature.ElementAt(i),
                    ControlIdHelper.ProcessorCoreTVBRatioOffset.ElementAt(i),
                    ControlIdHelper.ProcessorCoreTVBTemperature2.ElementAt(i),
                    ControlIdHelper.ProcessorCoreTVBRatioOffset2.ElementAt(i)));
            }
            for (int i = 0; i < ControlIdHelper.ProcessorECoreTVBTemperature.Count(); i++)
            {
                retList.Add(new TvbControlIdSet(ControlIdHelper.ProcessorECoreTVBTemperature.ElementAt(i),
                    ControlIdHelper.ProcessorECoreTVBRatioOffset.ElementAt(i),
                    ControlIdHelper.ProcessorECoreTVBTemperature2.ElementAt(i),
                    ControlIdHelper.ProcessorECoreTVBRatioOffset2.ElementAt(i)));
            }
            return retList;
        }
        static internal void OCTVBTemperatureAndEnabledDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            var tvbActivationRatioOffsetValue = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == ControlIdHelper.EnhancedTVB);
            if ((tvbActivationRatioOffsetValue != null) && (((BravaRex.Common.TuningControlData)tvbActivationRatioOffsetValue).ControlId != 0))
            {
                // The EnhancedTVB control itself is enabled only while overclocking is on.
                EnableControl(tvbActivationRatioOffsetValue, platformInfo.OverclockingIsEnabled);

                // The threshold controls below are enabled only when EnhancedTVB is proposed as
                // nonzero and overclocking is on.
                bool enableTvb = !tvbActivationRatioOffsetValue.Proposed.Equals(0) && platformInfo.OverclockingIsEnabled;
                var tvbActivationTempAndOffset = CollateTVBIds();
                foreach (var thresholdControlId in tvbActivationTempAndOffset)
                {

                    // -1 marks a threshold the request does not propose.
                    // DetermineOCTVBTemperatureProposals and AdjustProposal both treat it as no
                    // change.
                    decimal temp1Proposal = -1M;
                    decimal temp2Proposal = -1M;
                    if (tuningProposal.Contains(x => x.ControlId == thresholdControlId.Temp1Id))
                    {
                        temp1Proposal = tuningProposal.First(x => x.ControlId == thresholdControlId.Temp1Id).ProposedValue;
                    }
                    if (tuningProposal.Contains(x => x.ControlId == thresholdControlId.Temp2Id))
                    {
                        temp2Proposal = tuningProposal.First(x => x.ControlId == thresholdControlId.Temp2Id).ProposedValue;
                    }

                    var temp1Control = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == thresholdControlId.Temp1Id).FirstOrDefault();
                    var temp2Control = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == thresholdControlId.Temp2Id).FirstOrDefault();

                    var offset1 = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == thresholdControlId.Offset1Id).FirstOrDefault();
                    var offset2 = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == thresholdControlId.Offset2Id).FirstOrDefault();

                    // A set is handled only if all four of its controls exist in the state.
                    if ((temp1Control != null) && (temp2Control != null) && (offset1 != null) && (offset2 != null))
                    {

                        decimal OC_TVB_ACTIVATION_TEMP1_VALUE = temp1Control.Proposed;

                        decimal OC_TVB_ACTIVATION_TEMP2_VALUE = temp2Control.Proposed;



                        var octvbTemperatureProposals = DetermineOCTVBTemperatureProposals(temp1Proposal, temp2Proposal, OC_TVB_ACTIVATION_TEMP1_VALUE, OC_TVB_ACTIVATION_TEMP2_VALUE);


                        // enable logic

                        bool enableThreshold1 = (octvbTemperatureProposals.Temp1Proposal != -1M && octvbTemperatureProposals.Temp1Proposal != 0M)
                            || (octvbTemperatureProposals.Temp1Proposal == -1M && OC_TVB_ACTIVATION_TEMP1_VALUE != 0M);
                        // A proposal can turn threshold 2 on only while threshold 1 is on, and an
                        // unproposed threshold 2 stays on while its existing value is nonzero.
                        // Example: existing temperatures 70 and 80 with no proposals leave both
                        // thresholds on.
                        bool enableThreshold2 = (enableThreshold1 && octvbTemperatureProposals.Temp2Proposal != -1M && octvbTemperatureProposals.Temp2Proposal != 0M)
                            || (octvbTemperatureProposals.Temp2Proposal == -1M && OC_TVB_ACTIVATION_TEMP2_VALUE != 0M);
                        bool enableOffset1 = enableThreshold1;
                        bool enableOffset2 = enableThreshold2;

                        // update proposal only if setting appropriate values
                        AdjustProposal(temp1Control, octvbTemperatureProposals.Temp1Proposal);
                        EnableControl(temp1Control, enableTvb);

                        AdjustProposal(temp2Control, octvbTemperatureProposals.Temp2Proposal);
                        EnableControl(temp2Control, enableThreshold1 && enableTvb);

                        // Proposing -1 is a no-op in AdjustProposal. An enabled threshold
                        // therefore keeps its offset, while a disabled threshold has its offset
                        // set to 0.
                        AdjustProposal(offset1, Convert.ToDecimal(enableThreshold1 ? -1.0 : 0.0));
                        EnableControl(offset1, enableOffset1 && enableTvb);

                        AdjustProposal(offset2, Convert.ToDecimal(enableThreshold2 ? -1.0 : 0.0));
                        EnableControl(offset2, enableOffset2 && enableTvb);


                    }
                }
            }
        }

        private static void TVBPerCCPOffsetsAreTheSame(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // The first and second E-core offset lists are equalized separately.
            MakeTVBPerCCPOffsetsTheSame(tuningState, tuningProposal, platformInfo, ControlIdHelper.ProcessorECoreTVBRatioOffset);
            MakeTVBPerCCPOffsetsTheSame(tuningState, tuningProposal, platformInfo, ControlIdHelper.ProcessorECoreTVBRatioOffset2);
        }

        private static void MakeTVBPerCCPOffsetsTheSame(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IEnumerable<uint> controlIds)
        {
            // Maps each tile to the highest offset proposed for it.
            var tileToProposedOffset = new Dictionary<int, decimal>();

            foreach (var proposal in tuningProposal)
            {
                if (controlIds.Contains(proposal.ControlId))
                {
                    // Ids that do not decode to a core, or whose core is not found among the
                    // physical cores, are ignored.
                    if (ControlIdHelper.TryGetPerCCPTvbControlInformation(proposal.ControlId, out int coreIndex, out CoreArchitecture arch))
                    {
                        var core = platformInfo.Cores.PhysicalCores.Where(x => x.Arch == arch).Where(x => x.ArchPhysicalCoreIndex == coreIndex).FirstOrDefault();
                        if (core != null)
                        {
                            if (tileToProposedOffset.TryGetValue(core.Tile, out decimal currentBest))
                            {
                                //if there is a current best, use the highest offset
                                if (proposal.ProposedValue > currentBest)
                                {
                                    tileToProposedOffset[core.Tile] = proposal.ProposedValue;
                                }
                            }
                            else
                            {
                                tileToProposedOffset[core.Tile] = proposal.ProposedValue;
                            }
                        }
                    }
                }
            }

            // When nothing was proposed for any tile, no control changes.
            if (tileToProposedOffset.Count() <= 0)
                return;

            //adjust the proposals so that the TVB offsets are all equal.
            foreach (var control in tuningState)
            {
                if (controlIds.Contains(((BravaRex.Common.TuningControlData)control).ControlId))
                {
                    if (ControlIdHelper.TryGetPerCCPTvbControlInformation(((BravaRex.Common.TuningControlData)control).ControlId, out int coreIndex, out CoreArchitecture arch))
                    {
                        var core = platformInfo.Cores.PhysicalCores.Where(x => x.Arch == arch).Where(x => x.ArchPhysicalCoreIndex == coreIndex).FirstOrDefault();
                        if (core != null)
                        {
                            // Every control of a proposed tile, including the proposed ones, gets
                            // the tile's highest value: proposals 2 and 3 on one tile set all its
                            // controls to 3. Tiles without proposals keep their values.
                            if (tileToProposedOffset.TryGetValue(core.Tile, out decimal newOffset))
                            {
                                AdjustProposal(control, newOffset);
                            }
                        }
                    }
                }
            }
        }

        private static OCTVBTemperatureProposals DetermineOCTVBTemperatureProposals(decimal temp1ProposedVal, decimal temp2ProposedVal, decimal temp1ExistingVal, decimal temp2ExistingVal)
        {
            // Keeps temperature 1 below temperature 2, treating negative inputs as not proposed
            // and 0 as off. Example for the second branch: temp2 proposed as 60 with temp1
            // unproposed and existing temp1 70 gives temp1 59.
            decimal adjustedTemp1 = temp1ProposedVal;
            decimal adjustedTemp2 = temp2ProposedVal;

            // only temp1 is proposed and it reaches the existing temp2
            if ((temp1ProposedVal > 0) && (temp2ProposedVal < 0) && (temp2ExistingVal != 0) && (temp1ProposedVal >= temp2ExistingVal))
            {

                // Example: existing temp2 80 and proposed temp1 85 with no temp2 proposal gives
                // temp2 86. Proposing temp1 as 100 instead sets temp2 to 0, which turns it off.
                if (temp1ProposedVal.Equals(100M))
                {
                    // Value already maxxed, cannot adjust
                    // cap to 100, and disable
                    adjustedTemp2 = 0;
                }
                else
                {
                    // adjust by +1
                    adjustedTemp2 = (temp1ProposedVal + 1);
                }
            }
            else if ((temp2ProposedVal > 0) && (temp1ProposedVal < 0) && (temp2ProposedVal <= temp1ExistingVal || temp1ExistingVal == 0))
            {
                // adjust proposal 1 by -1
                adjustedTemp1 = (temp2ProposedVal - 1);
            }
            else
            {
                // When both are proposed, 90 and 85 make temp1 84, so it stays below temp2 at 85.
                if ((temp1ProposedVal > 0) && (temp2ProposedVal > 0) && (temp1ProposedVal >= temp2ProposedVal))
                {
                    adjustedTemp1 = (temp2ProposedVal - 1);
                }
            }

            // If temp1 ends at 0, or stays unproposed while already 0, threshold 1 is off, and
            // temp2 is forced to 0 as well.
            if (adjustedTemp1.Equals(0) || (adjustedTemp1 < 0 && temp1ExistingVal.Equals(0)))
            {
                adjustedTemp2 = 0;
            }

            return new OCTVBTemperatureProposals
            {
                Temp1Proposal = adjustedTemp1,
                Temp2Proposal = adjustedTemp2
            };
        }

        private static MailboxDomain GetControlMailboxDomain(uint controlId)
        {

            // Groups of ids map to one domain each, and any unlisted id falls back to SystemAgent.
            // GetMailboxDomainToAddressDictionary has addresses only for SystemAgent,
            // IntelProcessorCore, IntelGraphics and Cache, so Uncore, Atom and Ring ids resolve to
            // address 0 there.
            switch (controlId)
            {
                case 0x02:
                case 0x22:
                case 0x58:
                    return MailboxDomain.SystemAgent;
                case 0x51:
                case 0x52:
                case 0x53:
                    return MailboxDomain.IntelProcessorCore;
                case 0x4D:
                case 0x4E:
                case 0x4F:
                    return MailboxDomain.IntelGraphics;
                case 0x55:
                case 0xBF:
                case 0x2711:
                    return MailboxDomain.Uncore;
                case 0x2712:
                case 0x2713:
                case 0x2714:
                    return MailboxDomain.Atom;
                case 0x2717:
                case 0x2718:
                case 0x2719:
                    return MailboxDomain.Ring;
                case 0x7D01:
                case 0x7D02:
                case 0x7D03:
                    return MailboxDomain.Uncore;
                default:
                    return MailboxDomain.SystemAgent;

            }
        }
        
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Large switch statement")]
        static internal void AVXRatio(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Each proposal is checked against its related controls in the state. A related
            // control found on the wrong side is moved to the largest supported value not above
            // the triggering proposal. Ids outside the five cases are ignored.
            foreach (var proposal in tuningProposal)
            {
                switch (proposal.ControlId)
                {
                    case 0x73:
                        {
                            var avximmediateAdjust = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x73);
                            var avximmediate = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x72);
                            var avxUncoreAdjust = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x271A);


                            if ((avximmediate != null) && (avximmediateAdjust != null))
                            {
                                // Example: 0x73 proposed as 3 while 0x72 is proposed as 5; 0x72
                                // moves to the largest supported value not above 3.
                                if (avximmediateAdjust.Proposed < avximmediate.Proposed)
                                {
                                    decimal newProposal = avximmediate.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                    AdjustProposal(avximmediate, newProposal);
                                }
                            }

                            if ((avximmediateAdjust != null) && (avxUncoreAdjust != null))
                            {
                                if (avximmediateAdjust.Proposed > avxUncoreAdjust.Proposed)
                                {
                                    decimal newProposal = avxUncoreAdjust.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                    AdjustProposal(avxUncoreAdjust, newProposal);
                                }
                            }

                            break;
                        }
                    case 0x72:
                        {
                            var avximmediateAdjust = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x73);
                            var avximmediate = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x72);
                            var avxUncoreAdjust = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x271A);

                            if ((avximmediate != null) && (avximmediateAdjust != null))
                            {
                                if (avximmediate.Proposed > avximmediateAdjust.Proposed)
                                {
                                    var newProposal = avximmediateAdjust.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                    AdjustProposal(avximmediateAdjust, newProposal);
                                }
                            }

                            if ((avximmediate != null) && (avxUncoreAdjust != null))
                            {
                                if (avximmediate.Proposed > avxUncoreAdjust.Proposed)
                                {
                                    decimal newProposal = avxUncoreAdjust.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                    AdjustProposal(avxUncoreAdjust, newProposal);
                                }
                            }

                            break;

                        }
                    case 0x271A:
                        {
                            var avximmediateAdjust = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x73);
                            var avximmediate = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x72);

                            var avxUacClimit = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x271A);
                            if (avxUacClimit != null)
                            {
                                if (avximmediate != null)
                                {
                                    // A 0x271A proposal below either related control pulls that
                                    // control down to at most the 0x271A proposal.
                                    if (avxUacClimit.Proposed < avximmediate.Proposed)
                                    {
                                        decimal newProposal = avximmediate.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                        AdjustProposal(avximmediate, newProposal);
                                    }
                                }

                                if (avximmediateAdjust != null)
                                {
                                    if (avxUacClimit.Proposed < avximmediateAdjust.Proposed)
                                    {
                                        decimal newProposal = avximmediateAdjust.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                        AdjustProposal(avximmediateAdjust, newProposal);
                                    }
                                }
                            }

                            break;
                        }
                    case 0x120:
                        {
                            var upperRatioControl = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x120);
                            var lowerRatioControl = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x11F);

                            if ((lowerRatioControl != null) && (upperRatioControl != null))
                            {
                                // A 0x120 proposal below 0x11F pulls 0x11F down to at most the
                                // 0x120 proposal.
                                if (upperRatioControl.Proposed < lowerRatioControl.Proposed)
                                {
                                    decimal newProposal = lowerRatioControl.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                    AdjustProposal(lowerRatioControl, newProposal);
                                }
                            }

                            break;
                        }
                    case 0x11F:
                        {
                            var upperRatioControl = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x120);
                            var lowerRatioControl = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x11F);

                            if ((lowerRatioControl != null) && (upperRatioControl != null))
                            {
                                // A 0x11F proposal above 0x120 moves 0x120 up to the largest
                                // supported value not above the 0x11F proposal.
                                if (lowerRatioControl.Proposed > upperRatioControl.Proposed)
                                {
                                    decimal newProposal = upperRatioControl.SupportedValues.Where(v => v <= proposal.ProposedValue).Max();
                                    AdjustProposal(upperRatioControl, newProposal);
                                }
                            }

                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
        }
        
        
        static internal void BasicRatioAffectsOtherRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, uint noviceRatioControlId, IEnumerable<uint> activeCoreRatioIds, uint nACRatioId, IEnumerable<uint> perCoreRatioIds)
        {
            bool TurboLimitsAreBeingProposed = tuningProposal.Any(x => perCoreRatioIds.Contains(x.ControlId));
            bool ActiveCoreRatiosAreBeingProposed = tuningProposal.Any(x => activeCoreRatioIds.Contains(x.ControlId));
            // The novice ratio drives the others only when proposed alone. Any proposal to
            // activeCoreRatioIds or perCoreRatioIds turns this off.
            bool NoviceRatioIsBeingProposed = tuningProposal.Any(x => x.ControlId == noviceRatioControlId) && !TurboLimitsAreBeingProposed && !ActiveCoreRatiosAreBeingProposed;

            if (NoviceRatioIsBeingProposed)
            {
                var newProposals = new Dictionary<uint, decimal>();


                decimal anchor = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == nACRatioId).FirstOrDefault().AtBoot;
                decimal proposedNoviceRatio = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == noviceRatioControlId).FirstOrDefault().Proposed;


                // amount is how far the novice ratio sits below the anchor's AtBoot value, clamped
                // so it is never negative.
                decimal amount = anchor - proposedNoviceRatio;
                amount = amount > 0 ? amount : 0;


                // Example: active AtBoot values [52,52,50,48] with anchor 48 and novice 45 give
                // amount 3 and proposals [49,49,47,45]. A novice of 50 gives amount 0 and
                // [52,52,50,50].
                foreach (var id in activeCoreRatioIds)
                {
                    decimal oc = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == id).FirstOrDefault().AtBoot;
                    decimal dorPropVal = Math.Max((oc - amount), proposedNoviceRatio);
                    newProposals[id] = dorPropVal;
                }

                // perCoreRatioIds keep their AtBoot value unless the novice ratio is higher.
                // AtBoot 50 with novice 45 stays 50; with novice 53 it becomes 53.
                foreach (var id in perCoreRatioIds)
                {
                    decimal oc = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == id).FirstOrDefault().AtBoot;
                    decimal dorPropVal = Math.Max(oc, proposedNoviceRatio);
                    newProposals[id] = dorPropVal;
                }

                // Each value is snapped down to a supported one, and ids the user proposed
                // directly are left alone.
                ApplyDependencyResolution(tuningState, tuningProposal.Select(x => x.ControlId), newProposals);
            }
        }


        static internal void NoviceRatioAffectsOtherRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {

            // The zero check matters because the anchor is CoreMaxTurboRatio[NumPhysicalPCores -
            // 1], the entry for the last existing core.
            if(platformInfo.NumPhysicalPCores != 0)
               BasicRatioAffectsOtherRatios(tuningState, tuningProposal, 0xD0000005, ControlIdHelper.CoreMaxTurboRatio.Take(checked((int)platformInfo.NumPhysicalPCores)), ControlIdHelper.CoreMaxTurboRatio[checked((int)platformInfo.NumPhysicalPCores - 1)], ControlIdHelper.ProcessorCoreRatioLimit.Take(checked((int)platformInfo.NumPhysicalPCores)));
        }
        static internal void NoviceEfficientRatioAffectsOtherRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {

            // Same as the P-core version, using the efficient-core lists, the 0xD0000006 control
            // and NumPhysicalECores.
            if(platformInfo.NumPhysicalECores != 0)
               BasicRatioAffectsOtherRatios(tuningState, tuningProposal, 0xD0000006, ControlIdHelper.EfficientCoreMaxTurboRatio.Take(checked((int)platformInfo.NumPhysicalECores)), ControlIdHelper.EfficientCoreMaxTurboRatio[checked((int)platformInfo.NumPhysicalECores - 1)], ControlIdHelper.EfficientCoreRatioLimits.Take(checked((int)platformInfo.NumPhysicalECores)));
        }


        private static void ProposeSameVRControl(IEnumerable<ProposableTuningControl> tuningState, TuningProposal proposal, Dictionary<MailboxDomain, uint> dictionary, IEnumerable<uint> voltageControlArray)
        {
            MailboxDomain proposalDomain = GetControlMailboxDomain(proposal.ControlId);
            uint controlAddress = dictionary.FirstOrDefault(v => v.Key == proposalDomain).Value;

            decimal resultVal = 0;
            bool sameSoFar = true;
            foreach (var item in voltageControlArray)
            {
                var arrayItem = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == item);
                if (arrayItem != null)
                {
                    resultVal = Math.Max(resultVal, arrayItem.Proposed);
                    if (arrayItem.AtBoot.Equals(arrayItem.Proposed) == false)
                    {
                        sameSoFar = false;
                        break;
                    }
                }
            }

            //it's necessary to update all the controls if this is a byte-for-byte restore
            if (sameSoFar)
            {
                foreach (var item in voltageControlArray)
                {
                    var arrayItem = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == item);
                    AdjustProposal(arrayItem, resultVal);
                }
            }
            else
            {
                foreach (var control in voltageControlArray)
                {
                    MailboxDomain controlIdDomain = GetControlMailboxDomain(control);
                    uint controlIdAddress = dictionary.FirstOrDefault(u => u.Key == controlIdDomain).Value;

                    ProposableTuningControl controlToTune = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == control);
                    if ((controlToTune != null) && (proposal.ControlId != control) && (controlIdAddress == controlAddress))
                    {
                        AdjustProposal(controlToTune, proposal.ProposedValue);
                    }
                }
            }
        }

        /// <summary>
        /// Disables the turbo dependent controls when EIST or turbo is off; otherwise clears the reboot required
        /// flags of the active core ratios on unlocked parts with overclocking enabled.
        /// </summary>
        static internal void TurboEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            var TDP = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x1A);
            var ConfigTDPLevel = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x29);
            // The platform flags are the starting point. Proposals for controls 0x29 and 0x1A,
            // when those controls exist, replace them and count as on only when exactly 1.
            bool turboIsEnabled = platformInfo.TurboIsEnabled;
            bool eistIsEnabled = platformInfo.EistIsEnabled;
            bool isUnlocked = platformInfo.IsUnlockedPart;

            bool OcSupported = platformInfo.OverclockingIsEnabled;
            if(ConfigTDPLevel != null)
            {
                eistIsEnabled = ConfigTDPLevel.Proposed.Equals(1.0M);
            }
            if (TDP != null)
            {
                turboIsEnabled = TDP.Proposed.Equals(1.0M);
            }


            //disable turbo related controls if either eist or turbo are disabled
            if (eistIsEnabled == false)
            {
                // With EIST off, control 0x1A is forced to 0 and disabled, which also forces turbo
                // off.
                SetEnabled(TDP, 0.0M, false);
                turboIsEnabled = false;
            }
            if (turboIsEnabled == false)
            {


                // Every turbo-dependent control is reset to Default and disabled, and the reboot
                // flags below are left as they are.
                SetEnabledDefault(tuningState, turboDependentItems, false);
                return;
            }

            // Iterates the full CoreMaxTurboRatio list, not the trimmed _trlControlIds; ids
            // without a control are skipped.
            foreach (uint item in ControlIdHelper.CoreMaxTurboRatio)
            {
                var control = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == item);

                if ((control != null))
                {
                    if (isUnlocked && OcSupported && control.RebootRequired)
                    {                
                        //OS Just CLears the reboot required flags, Dependency Resolution is not treated as user call
                        Log.LogInformation(String.Format("Dependency Proposal Accepted: {0} RebootRequired:{1}->false", ControlIdHelper.ControlIdToControlName(control.ControlId), control.RebootRequired));
                        control.RebootRequired = false;
                    }
                }
            }
        }


        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Turbo ratio controls need to be done differently than this")]
        static internal void ActiveCoreRatiosIncreaseMonotonically(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // The array is empty when the first ratio control is missing from the state, and the
            // resolver then stops.
            decimal[] ratioArray = PopulateRatioArray(tuningState);
            if (!ratioArray.Any())
                return;
            
            IEnumerable<uint> proposedRatios = tuningProposal.Where(v => _trlControlIds.Contains(v.ControlId)).Select(s => s.ControlId);
            ProposableTuningControl controlIdZero = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0);
            ProposableTuningControl controlIdOne = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == ControlIdHelper.CoreMaxTurboRatio[0]);
            ProposableTuningControl configTDP = tuningState.FirstOrDefault(v => ((BravaRex.Common.TuningControlData)v).ControlId == 0x1A);
            uint lowestIndexProposal = 0;
            if (proposedRatios.Any())
            {
                // Index within _trlControlIds of the smallest proposed ratio control id, or 0 when
                // no ratio is proposed.
                lowestIndexProposal = (uint)_trlControlIds.ToList().IndexOf(proposedRatios.Min());
            }
            // Compares index 0 with the proposed index, or index 1 when the proposed index is
            // itself 0, so two entries are checked against control 0.
            int compareIndex = lowestIndexProposal != 0 ? 0 : 1;

            // If either checked entry is below the Proposed value of control id 0, every entry
            // takes the value at the proposed index. Example: [48,46,44] with index 0 and control
            // 0 at 47: entry 1 is 46, below 47, so all entries become 48.
            if ((controlIdZero != null) && (ratioArray.Length > 1) && ((ratioArray[lowestIndexProposal] < controlIdZero.Proposed) || (ratioArray[compareIndex] < controlIdZero.Proposed)))
            {
                for (int i = 0; i < ratioArray.Count(); i++)
                {
                    ratioArray[i] = ratioArray[lowestIndexProposal];               
                }
                ProposeRatioArray(tuningState, ratioArray);
            }
            else if (EnforceRatioArray(ratioArray, lowestIndexProposal))
            {
                // Otherwise the array is made non-increasing around the proposed index and pushed
                // back only if that changed something.
                ProposeRatioArray(tuningState, ratioArray);
            }

            // RebootRequired is set only while overclocking is off. TurboEnable, which runs later
            // in the list, clears the flag only while overclocking is on, so the two never act in
            // the same run.
            if (platformInfo.TurboIsEnabled && !platformInfo.OverclockingIsEnabled && configTDP != null && configTDP.Settable)
            {
                ProposeRatioArrayRebootProperty(tuningState, ratioArray);
            }
        }

        private static void ActiveEfficientCoreRatiosIncreaseMonotonically(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            if (platformInfo.IsHybridArchitecture)
            {
                // Proposed ratios are not changed here; only unproposed controls are raised or
                // lowered to fit around them.
                IEnumerable<TuningProposal> efficientRatioProposals = tuningProposal.Where(x => ControlIdHelper.IsEfficientCoreTurboRatioControl(x.ControlId));
                if (efficientRatioProposals.Count() > 0)
                {
                    //walking from the highest core count down, ratios must not decrease
                    decimal floorValue = 0;
                    foreach (uint controlId in Enumerable.Reverse(ControlIdHelper.EfficientCoreMaxTurboRatio))
                    {
                        List<TuningProposal> matchingProposals = tuningProposal.Where(x => x.ControlId == controlId).ToList();
                        if (matchingProposals.Count > 0)
                        {
                            // A proposal resets the floor even when it is lower than the current
                            // floor, so the floor only carries across unproposed controls.
                            floorValue = matchingProposals.First().ProposedValue;
                        }
                        else
                        {
                            List<ProposableTuningControl> matchingControls = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == controlId).ToList();
                            if (matchingControls.Count() > 0)
                            {
                                ProposableTuningControl control = matchingControls.First();
                                if (control.Proposed < floorValue)
                                {
                                    AdjustProposal(control, floorValue);
                                }
                                else
                                {
                                    floorValue = control.Proposed;
                                }
                            }
                        }
                    }

                    //walking from the lowest core count up, ratios must not increase
                    decimal ceilingValue = decimal.MaxValue;
                    // Example with ids A1 to A4: A3 is proposed as 40, and the states are A1 45,
                    // A2 39 and A4 38. The downward pass raises A2 to 40. The upward pass lowers
                    // nothing, since 45, 40, 40 and 38 never rise.
                    foreach (uint controlId in ControlIdHelper.EfficientCoreMaxTurboRatio)
                    {
                        List<TuningProposal> matchingProposals = tuningProposal.Where(x => x.ControlId == controlId).ToList();
                        if (matchingProposals.Count > 0)
                        {
                            ceilingValue = matchingProposals.First().ProposedValue;
                        }
                        else
                        {
                            List<ProposableTuningControl> matchingControls = tuningState.Where(x => ((BravaRex.Common.TuningControlData)x).ControlId == controlId).ToList();
                            if (matchingControls.Count() > 0)
                            {
                                ProposableTuningControl control = matchingControls.First();
                                if (control.Proposed > ceilingValue)
                                {
                                    AdjustProposal(control, ceilingValue);
                                }
                                else
                                {
                                    ceilingValue = control.Proposed;
                                }
                            }
                        }
                    }
                }
            }
        }

        static internal void DualBclkCanBeLinked(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInfo, IOcMailboxAccess mailboxReader)
        {
            // Only Raptor Lake processors are handled; on other families the state is left
            // unchanged.
            if (platformInfo.ProcessorFamily == ProcessorFamily.RaptorLake)
            {

                TuningProposal bclkMultiplierProposal = tuningProposal.FirstOrDefault(x => x.ControlId == 0x7D05);
                // The code treats a ControlId of 0 as no 0x7D05 proposal in the request.
                if(bclkMultiplierProposal.ControlId != 0)
                {
                    ProposableTuningControl bclkModeControl = tuningState.FirstOrDefault(x => x.ControlId == 1);
                    if(bclkModeControl != null )
                    {
                        if(bclkModeControl.Enabled == false)//which means it is dual-bclk direct mode currently
                        {
                            //trying to unlink BCLK by propose bclk multiplier to something from text box
                            //user cannot set the bclkModeControl to 1 (unlinked) manually because the control will be disabled
                            AdjustProposal(bclkModeControl, bclkMultiplierProposal.ProposedValue);
                        }
                    }
                }
            }
        }
    }
}
