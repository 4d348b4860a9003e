/*
 * Keeps tuning values across service restarts and sleep: at start it restores persisted values,
 * before suspend it rolls controls back to their boot values, on resume it reapplies them, and at
 * shutdown it commits the current values. The constructor subscribes the three notifier handlers,
 * and Unity calls Initialize after construction; Initialize extends RebootPersistedControls by
 * platform and then purges the store, restores, or starts speed optimization. The restore path
 * runs ValidateRestoreList, which remaps per-core entries with _CompensateForDisabledCores and
 * checks each entry in _ValidatePersistenceValues; RestorePersistedSettings then filters, proposes
 * and activates the result. The suspend and resume handlers share the _sleepTuningValues snapshot,
 * and RebootPersistedControls is read by validation, by the suspend snapshot and by the shutdown
 * commit.
 */
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;
using Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BravaRex.XtuApplication
{
    public class ApplicationPersistence : IApplicationPersistence
    {
        /// <summary>
        /// Snapshot that RollBackToAtBootSettings fills on suspend and OnSystemResumingFromSuspend
        /// reapplies. It is empty until the first suspend, and RestorePersistedSettings returns
        /// true for an empty list, so a resume with no earlier suspend applies nothing and leaves
        /// the store alone.
        /// </summary>
        private List<TuningProposal> _sleepTuningValues = new List<TuningProposal>();
        private IPlatformInformation platformInfo;

        /// <summary>
        /// Store that carries values across boots: Initialize reads PlatformChanges and BootValues
        /// from it, failed restores clear it, and OnServiceShutDown commits to it.
        /// </summary>
        private IApplicationPersistenceDevice _persistenceDevice;
        private IServiceStateNotification stateNotifier;
        private ITuning tuningSystem;
        private IWatchdogAccess watchdogAccess;
        private IApplicationSettings appSettings;
        /// <summary>
        /// Control ids whose values persist over a reboot; it starts with the P-core and E-core
        /// ratio limit ids. Initialize appends platform-specific ids, so its full content exists
        /// only once Initialize has run.
        /// </summary>
        IEnumerable<uint> RebootPersistedControls = ControlIdHelper.ProcessorCoreRatioLimit.Concat(ControlIdHelper.EfficientCoreRatioLimits);

        [InjectionConstructor]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Handled by Assert")]
        public ApplicationPersistence(IApplicationPersistenceDevice persistenceDevice,
                                      IServiceStateNotification stateNotifier,
                                      ITuning tuningSystem,
                                      IWatchdogAccess watchdogAccess,
                                      IPlatformInformation platformInfo,
                                      IApplicationSettings appSettings)
        {
            Contract.Assert(persistenceDevice != null, "persistenceDevice must not be null");
            Contract.Assert(stateNotifier != null, "stateNotifier must not be null");
            Contract.Assert(tuningSystem != null, "tuningSystem must not be null");
            Contract.Assert(watchdogAccess != null, "watchdogAccess must not be null");
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(appSettings != null, "appSettings must not be null");

            this._persistenceDevice = persistenceDevice;
            this.stateNotifier = stateNotifier;
            this.tuningSystem = tuningSystem;
            this.watchdogAccess = watchdogAccess;
            this.platformInfo = platformInfo;
            this.appSettings = appSettings;
            // Each of the three handlers is attached here, and this class never detaches them.
            this.stateNotifier.OnServicePreShutDown += this.OnServiceShutDown;
            this.stateNotifier.OnSystemEnteringSuspend += this.OnSystemEnteringSuspend;
            this.stateNotifier.OnSystemResumingFromSuspend += this.OnSystemResumingFromSuspend;
        }

        [InjectionMethod]
        public void Initialize()
        {
            // Server platforms also keep the three listed ids and the per-core voltage offset,
            // override and mode ids across a reboot.
            if (platformInfo.ProcessorConstants.IsServer)
            {
                RebootPersistedControls = RebootPersistedControls
                    .Concat(new List<uint>() { 34, 2, 88 })
                    .Concat(ControlIdHelper.ProcessorCoreVoltageOffset)
                    .Concat(ControlIdHelper.ProcessorCoreVoltageOverride)
                    .Concat(ControlIdHelper.ProcessorCoreVoltageMode)
                    .ToList();
            }

            // Independent of the server branch, so a platform can get both sets. Families at or
            // after the named flag add the two listed ids and the core parking ids.
            if(platformInfo.ProcessorFamily >= ProcessorFamilyFlags.Family23_MeteorLake)
            {
                RebootPersistedControls = RebootPersistedControls
                    .Concat(new List<uint>() { 1, 32005 });
                RebootPersistedControls = RebootPersistedControls.Concat(ControlIdHelper.ProcessorCoreParking);
            }

            // True only when a watchdog is present and ShouldRestoreOnBoot is set.
            var restoreEnabled = IsRestoreEnabled();
            Log.LogImportant("Initializing Application Persistence Component");
            Log.LogImportant("Application Persistence Enabled: {0}", restoreEnabled);
            Log.LogImportant(string.Format("Watchdog Failure Status: {0}", watchdogAccess.Failed));
            Log.LogImportant("ISO Persistence Enabled: {0}", appSettings.IsISOEnabled);

            // Branch order matters: a failed watchdog wins, so the store is purged and speed
            // optimization turned off, and neither restore nor ISO runs. Restore runs only while
            // ISO is off, and ISO starts only when a watchdog is present. If none of the three
            // holds, nothing is applied at start.
            if (watchdogAccess.Failed)
            {
                Log.LogInformation("Watchdog flag indicates a recovery - persisted changes will be purged and ISO will not turn on.");
                _persistenceDevice.ClearChanges();
                tuningSystem.TurnOffSpeedOptimization(false, SdkClientToken.Default);
            }
            else if(restoreEnabled && !appSettings.IsISOEnabled)
            {
                Log.LogInformation("Application Persistence restoring user values.");
                // Values to restore come from PlatformChanges and are checked against the boot
                // values recorded at the previous boot.
                var newBootTpList = ValidateRestoreList(
                    _persistenceDevice.PlatformChanges,
                    _persistenceDevice.BootValues);

                //If settings were not restored, clear the settings database.                
                if (!RestorePersistedSettings(newBootTpList, true))
                {
                    // RestorePersistedSettings returns false when the proposal fails, needs a
                    // reboot, or cannot be activated. Clearing the store means the same values are
                    // not proposed again at the next start.
                    Log.LogInformation("Failed to restore persisted settings: persistence database will be cleared.");
                    _persistenceDevice.ClearChanges();
                }
            }
            else if (appSettings.IsISOEnabled && watchdogAccess.WatchdogPresent)
            {
                // start ISO optimizer
                Log.LogInformation("Turning on ISO");
                // The result of PerformSpeedOptimization is only logged; EnabledISOType is passed
                // as its integer value.
                Log.LogInformation(this.tuningSystem.PerformSpeedOptimization(false, (int)appSettings.EnabledISOType, SdkClientToken.Default).ToString());
            }            
        }


        /// <summary>
        /// Gates both the restore at Initialize and the commit at shutdown, so values are stored
        /// only when they can also be restored.
        /// </summary>
        private bool IsRestoreEnabled()
        {
            return watchdogAccess.WatchdogPresent && appSettings.ShouldRestoreOnBoot;
        }

        /// <summary>
        /// Removes control entries from the given list that are not valid for
        /// restoration.
        /// * Control must be still present on this BIOS.
        /// * Control cannot require a reboot.
        /// * Control must have been presented to us during the previous boot. Absence during a previous boot
        ///     indicates the control may not be valid for this configuration.
        /// * Control must have same value as was seen during the previous boot. Value stored in the
        ///     P.A.D will be corrected and restored to the previous boot value if this is violated.
        /// * Control must have supported values.
        /// * Control value must be a supported value. If this is violated, it is corrected and restored
        ///     to a supported value.
        /// </summary>
        /// <param name="proposedRestore">Persistence device list of values to restore at this boot.</param>
        /// <param name="previousBootValues">Persistence device list of boot values from the previous boot.</param>
        /// <returns>A valid restoration proposal with valid controls and values, or an empty list.</returns>
        public List<TuningProposal> ValidateRestoreList(IEnumerable<TuningProposal> proposedRestore, IEnumerable<TuningProposal> previousBootValues)
        {
            // Both lists are required; the persistence device's BootValues is the expected source
            // of the second.
            Contract.Assert(proposedRestore != null, "proposedRestore must not be null");
            Contract.Assert(previousBootValues != null, "previousBootValues must not be null");

            // Pass through and compensate for any disabled cores
            var restore = _CompensateForDisabledCores(proposedRestore, _persistenceDevice, platformInfo.Cores);

            Log.LogImportant("Validating proposals");
            // Compensation returns a List, which _ValidatePersistenceValues needs for indexing.
            // When compensation gives up on a system with more than 64 cores it returns an empty
            // list; validation then yields nothing and RestorePersistedSettings returns true, so
            // the store is kept rather than cleared.
            var validated = _ValidatePersistenceValues(restore, previousBootValues);

            return validated;
        }

        /// <summary>
        /// Validates persisted values for restoration.
        /// </summary>
        /// <param name="proposedRestore">The list of values saved from the previous boot</param>
        /// <param name="previousBootValues">The list of values that XTU saw at the previous boot</param>
        /// <returns>The validated list of values to restore.</returns>
        public List<TuningProposal> _ValidatePersistenceValues(List<TuningProposal> proposedRestore, IEnumerable<TuningProposal> previousBootValues)
        {
            // A proposed value of 1 on any voltage-mode control is what this method logs as
            // static.
            var voltageModeControlsContainingStatic = proposedRestore.Where(tp => ControlIdHelper.VoltageModeControls.Contains(tp.ControlId)).ToList();
            if (voltageModeControlsContainingStatic.Count > 0 && voltageModeControlsContainingStatic.Any(tp => tp.ProposedValue.Equals(Decimal.One)))
            {
                // When the flag is set, every voltage-mode entry is dropped, not only the ones
                // with value 1, so all of them fall back to the hardware's current mode.
                var shouldRevert = this.appSettings.KeepVoltageOverridesAdaptive;
                Log.LogImportant($"Found static voltage mode controls. Check reversion flag [{shouldRevert}].");
                if (shouldRevert)
                {
                    Log.LogImportant("Removing any static voltage mode controls");
                    //Remove all of the voltage mode controls from the list, to return the IA to the default voltage mode (adaptive).
                    proposedRestore = proposedRestore.Where(tp => !ControlIdHelper.VoltageModeControls.Contains(tp.ControlId)).ToList();
                }
            }
            else
            {
                Log.LogImportant("No static voltage mode controls found.");
            }
            // Each entry runs the checks in order: control present, no reboot needed, boot record
            // exists, boot-value drift, and supported value. An entry is added only if it reaches
            // the end of the loop.
            var validatedList = new List<TuningProposal>();

            for (int i = 0; i < proposedRestore.Count(); i++)
            {
                var restoreEntry = proposedRestore[i];
                // Looks the control up by id among the controls currently offered; the first match
                // is used.
                var control = tuningSystem.AvailableControls.FirstOrDefault(v => v.ControlId == restoreEntry.ControlId);
                if (control == null)
                {
                    Log.LogWarning("-> Control {0} is no longer present, and is being removed from the application persistence device.",
                                   ControlIdHelper.ControlIdToString(restoreEntry.ControlId));
                    continue;
                }

                // Reboot-required controls cannot be reapplied at runtime, so they are dropped
                // here even if they are in RebootPersistedControls.
                if (control.RebootRequired)
                {
                    Log.LogWarning("-> Control {0} requires a reboot, and cannot be changed in real-time; it is being removed from the application persistence device.",
                                   ControlIdHelper.ControlIdToString(restoreEntry.ControlId));
                    continue;
                }

                // An entry with no boot record from the previous boot is dropped, so nothing is
                // restored whose earlier baseline is unknown.
                if (!previousBootValues.Contains(v => v.ControlId == restoreEntry.ControlId))
                {
                    Log.LogWarning("-> Control {0} does not have a boot value record, and is being removed from the application persistence device.",
                                   ControlIdHelper.ControlIdToString(restoreEntry.ControlId));
                    continue;
                }

                // The check above guarantees that a matching record exists here.
                var previousBootValue = previousBootValues.FirstOrDefault(v => v.ControlId == restoreEntry.ControlId).ProposedValue;
                var newBootValue = control.AtBoot;
                // The condition below compares the boot value recorded last time with the boot
                // value the control reports now.
                Log.LogInformation($"Validating {ControlIdHelper.ControlIdToControlName(control.ControlId)} Old Boot {previousBootValue} New Boot {control.AtBoot} Proposed {restoreEntry.ProposedValue}");
                // if new boot state is different, change that control in the restore list.
                if (!previousBootValue.Equals(newBootValue) &&
                    (!ControlIdHelper.IsPerCoreRatioControl(control.ControlId) ||
                     (Math.Abs(restoreEntry.ProposedValue - newBootValue) >= 1)) &&
                // For a reboot persisted control, only use the new boot value when the old and new boot values are both non-zero.
                (!RebootPersistedControls.Contains(restoreEntry.ControlId) || !previousBootValue.Equals(0) && !newBootValue.Equals(0) && RebootPersistedControls.Contains(restoreEntry.ControlId)))
                {
                    // Reached only if the boot value changed, and, for per-core ratio controls,
                    // the proposal differs from the new boot value by at least 1, and, for
                    // reboot-persisted controls, both boot values are non-zero. Example: a
                    // per-core ratio with old boot 40, new boot 42 and proposal 41.5 keeps 41.5
                    // (difference 0.5), while a proposal of 45 becomes 42. A reboot-persisted
                    // control whose old boot value was 0 keeps its proposal.
                    Log.LogWarning("-> Control {0} has a boot value record of {1}, but booted with {2}; control will be using the new boot value instead of the proposed value.",
                                   ControlIdHelper.ControlIdToString(restoreEntry.ControlId), previousBootValue, newBootValue);
                    restoreEntry.ProposedValue = newBootValue;
                }

                // With no supported-values list, the entry is kept after a warning and its value
                // is not checked.
                if (control.SupportedValues != null)
                {
                    if (!control.SupportedValues.Contains(restoreEntry.ProposedValue))
                    {
                        // Validate ratio values: We allow the user to store a ratio limit lower than the stock for P and E cores
                        // In this case, the applied value is the next highest ratio value supported rather than the lower proposed value
                        if (ControlIdHelper.ProcessorCoreRatioLimit.Contains(restoreEntry.ControlId) || ControlIdHelper.EfficientCoreRatioLimits.Contains(restoreEntry.ControlId))
                        {
                            // Picks the nearest supported value at or below the proposal. For
                            // example, with supported values {30, 35, 40} and a proposal of 37,
                            // the candidates are {30, 35} and 35 is applied. When no supported
                            // value is at or below the proposal, the next higher one is applied.
                            var candidates = control.SupportedValues.Where(x => x <= restoreEntry.ProposedValue);
                            // If no supported value lies at or below the proposal, the search
                            // switches to the values above it, and the nearest of those, meaning
                            // the smallest, is chosen.
                            if (!candidates.Any())
                            {
                                candidates = control.SupportedValues.Where(x => x > restoreEntry.ProposedValue);
                            }
                            restoreEntry.ProposedValue = candidates.OrderBy(x => Math.Abs(restoreEntry.ProposedValue - x)).First();
                            Log.LogWarning("-> Changing control {0} to {1}.",
                                           ControlIdHelper.ControlIdToString(restoreEntry.ControlId), restoreEntry.ProposedValue);
                        }

                        else
                        {
                            // Controls other than ratio limits are not adjusted; an unsupported
                            // value drops the whole entry.
                            Log.LogWarning("-> Control {0} does not support the value {1}; control will be removed from the application persistence device.",
                                           ControlIdHelper.ControlIdToString(restoreEntry.ControlId), restoreEntry.ProposedValue);
                            continue;
                        }
                    }
                }
                else
                {
                    Log.LogWarning($"-> Control {ControlIdHelper.ControlIdToString(restoreEntry.ControlId)} has no supported values.");
                }

                // Entries keep their input order; dropped ones leave no gap.
                validatedList.Add(restoreEntry);
            }

            return validatedList;
        }



        /// <summary>
        /// Retsore the controls to there original boot values.
        /// </summary>
        /// <returns>Bool.</returns>
        private bool RollBackToAtBootSettings()
        {
            System.Collections.Generic.IList<TuningProposalResult> results = null;
            // Clears any pending proposal first, so the boot proposal is not mixed with earlier
            // uncommitted changes.
            tuningSystem.DiscardChanges(SdkClientToken.Default, out results);
            // Only settable controls whose active value differs from their boot value are rolled
            // back; controls already at their boot value are left alone.
            var bootProposal = tuningSystem.AvailableControls.Where(v => v.Settable && !v.AtBoot.Equals(v.Active)).Select(p => new TuningProposal() { ControlId = p.ControlId, ProposedValue = p.AtBoot })
                .ToList();
            // Applies the same include, exclude and do-not-persist filtering that restores use.
            bootProposal = FilterBootProposalOnRestoretoBootValueList(bootProposal).ToList();

            // Save off current sleep values for restore on resume. Reboot persisted controls will be saved off at their current value.
            // At sleep system should only attempt to restore the current active list of control values.
            _sleepTuningValues = tuningSystem.AvailableControls.Where(c => bootProposal.Select(bp => bp.ControlId).Contains(c.ControlId))
                .Select(c => new TuningProposal() { ControlId = c.ControlId, ProposedValue = c.Active }).ToList();

            // Settable reboot-persisted controls are snapshotted at their active value even when
            // they are not being rolled back, so resume reapplies them as well.
            _sleepTuningValues.AddRange(tuningSystem.AvailableControls.Where(x => RebootPersistedControls.Contains(x.ControlId) && x.Settable)
                .Select(c => new TuningProposal() { ControlId = c.ControlId, ProposedValue = c.Active }).ToList());

            Log.LogInformation("RebootPersisted SleepTuningValues");

            foreach (TuningProposal tp in _sleepTuningValues)
            {
                Log.LogInformation(string.Format("  {0} {1}", tp.ControlId, tp.ProposedValue));
            }

            // With nothing to roll back, the method returns true without touching the hardware,
            // but the snapshot above has already been refreshed.
            if (bootProposal.Count > 0)
            {
                Log.LogImportant("Application Persistence -> Restoring Boot Settings, Total of {0} Changes", bootProposal.Count);

                var rebootRequired = false;
                // Proposes without activating; the results and the reboot flag are checked before
                // ActivateChanges is called.
                var result = tuningSystem.ProposeChange(bootProposal, SdkClientToken.Default, out results, out rebootRequired, false);
                if (!result)
                {
                    Log.LogError("Attempting to restore boot settings failed; proposal reported a failure.");
                    tuningSystem.DiscardChanges(SdkClientToken.Default, out results);
                    return false;
                }

                // Add the controls reported in the proposal results to the values restored on resume.
                if (results != null && results.Count() > 0)
                {
                    // The values are read before activation, so they are the pre-suspend active
                    // values of the controls named in the results. Lookups that find no control,
                    // or a control with id 0, are skipped.
                    _sleepTuningValues = _sleepTuningValues
                        .Concat(results.Select(d => tuningSystem.AvailableControls.Where(c => d.ControlId == c.ControlId).FirstOrDefault())
                        .Where(c => c != null && c.ControlId != 0)
                        .Select(c => new TuningProposal() { ControlId = c.ControlId, ProposedValue = c.Active }))
                        .ToList();
                }

                // The snapshot has already been updated at this point, so even on this failure
                // resume still reapplies it.
                if (rebootRequired)
                {
                    Log.LogError("Attempting to restore boot settings failed; to get back to the boot profile would require a reboot. This is an unexpected configuration.");
                    tuningSystem.DiscardChanges(SdkClientToken.Default, out results);
                    return false;
                }

                // Every failure path discards the pending proposal, so no partial change is left
                // queued in the tuning system.
                var activateResult = tuningSystem.ActivateChanges(false, XtuHardwareConstants.XtuTuningDelay, SdkClientToken.Default);
                if (!activateResult)
                {
                    Log.LogError("Attempting to restore boot settings failed; activate reported a failure.");
                    tuningSystem.DiscardChanges(SdkClientToken.Default, out results);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Narrows a proposal with the tuning system's lists. A non-empty include list keeps only
        /// its ids; otherwise a non-empty exclude list removes its ids; otherwise all entries pass.
        /// The do-not-persist ids are removed in every case.
        /// </summary>
        private IEnumerable<TuningProposal> FilterBootProposalOnRestoretoBootValueList(IEnumerable<TuningProposal> bootProposal)
        {
            //We will only restore to boot settings for controls the OEM has specified in the whitelist.
            //If the whitelist is null or empty by default we will restore all controls.            
            try
            {
                // A null or empty include list means there is no include filter, and only then is
                // the exclude list checked.
                var controlList = tuningSystem.RestoreControlList;
                if (controlList == null || controlList.Count == 0)
                {
                    // For HDK DVT Usages We have an exclude list rather than a strictly a include list. 
                    var excludeList = tuningSystem.RestoreExcludeControlList;
                    if (excludeList != null && excludeList.Count != 0)
                    {
                        var returnList = bootProposal.ToList();

                        // The matches are copied with ToList before the loop, and removals go to
                        // the separate returnList, so the sequence being enumerated is not
                        // modified during the loop.
                        foreach (var tuningProposal in bootProposal.Where(tuningProposal => tuningSystem.RestoreExcludeControlList.Contains(tuningProposal.ControlId)).ToList())
                        {
                            Log.LogInformation("Excluding control " + ControlIdHelper.ControlIdToString(tuningProposal.ControlId) + " from restoration.");
                            returnList.Remove(tuningProposal);
                        }
                        bootProposal = returnList;
                    }
                }
                else
                {
                    var returnList = bootProposal.ToList();

                    foreach (var tuningProposal in bootProposal.Where(tuningProposal => !tuningSystem.RestoreControlList.Contains(tuningProposal.ControlId)).ToList())
                    {
                        Log.LogInformation("Excluding control " + ControlIdHelper.ControlIdToString(tuningProposal.ControlId) + " from restoration.");
                        returnList.Remove(tuningProposal);
                    }
                    bootProposal = returnList;
                }
            }
            catch (Exception ex)
            {
                // On an exception the proposal continues with whatever it held at that point,
                // which is the unfiltered input because reassignment happens only after a loop
                // completes. The do-not-persist filter below still runs.
                Log.LogError("Application Persistence -> Exception while FilterBootProposalOnRestoretoBootValueList" + ex);
            }

            //Filter out control Ids that we don't want to persist the values in PAD which will conflict with other enabling for desktop.
            bootProposal = bootProposal.Where(x => !ApplicationPersistenceDevice.DoNotPersistTheseControls.Contains(x.ControlId)).ToList();

            return bootProposal;
        }
        
        /// <summary>
        /// Returns true for a null or empty list, so callers do not clear the store when there is
        /// nothing to apply. It returns false when the proposal fails, needs a reboot, or cannot be
        /// activated, and discards the pending change each time. onInitialize is true only at
        /// service start, where same-domain values are aligned.
        /// </summary>
        private bool RestorePersistedSettings(IEnumerable<TuningProposal> settingList, bool onInitialize)
        {
            if (settingList != null  && settingList.Count() > 0)
            {
                // The count logged here is taken before filtering, so it can exceed the number
                // actually proposed.
                Log.LogImportant("Application Persistence -> Restoring Persisted Settings, Total of {0} Changes", settingList.Count());

                var filteredSettingList = FilterBootProposalOnRestoretoBootValueList(settingList).ToList();

                IList<TuningProposalResult> proposalResults = null;
                    
                if(onInitialize)
                {
                    Log.LogInformation("Application Persistence -> On Initialize");
                    // EnsureSameDomainControlsHaveSameValue returns entries whose values are
                    // merged back by id. Only ids already in the filtered list are replaced, so
                    // this step never adds controls.
                    var currentBootList = DependencyResolution.EnsureSameDomainControlsHaveSameValue(filteredSettingList);
                    filteredSettingList = UpdateProposalListFromList(filteredSettingList, currentBootList);
                }

                Log.LogInformation("Application Persistence -> Restoring the following settings:");
                foreach(var t in filteredSettingList)
                {
                    Log.LogInformation($"{ControlIdHelper.ControlIdToString(t.ControlId)} : {t.ProposedValue}");
                }


                proposalResults = null;
                bool rebootRequired = false;
                // Validation only; changes take effect at ActivateChanges further down.
                var result = this.tuningSystem.ProposeChange(filteredSettingList, SdkClientToken.Default, out proposalResults, out rebootRequired, false);
                if (result)
                {
                    if (rebootRequired)
                    {
                        Log.LogWarning("Application Persistence - Proposed changes require a reboot; persisted settings will not be re-applied.");
                        tuningSystem.DiscardChanges(SdkClientToken.Default, out proposalResults);
                        return false;
                    }
                    else
                    {
                        Log.LogInformation("Application Persistence -Persistence restore operation validated - Activating Changes");
                        // Applies the validated proposal, using the same tuning delay as the
                        // suspend rollback.
                        var activateResult = this.tuningSystem.ActivateChanges(false, XtuHardwareConstants.XtuTuningDelay, SdkClientToken.Default);
                        if (!activateResult)
                        {
                            Log.LogWarning("Application Persistence -Could not activate setting changes; settings will not be re-applied.");
                            tuningSystem.DiscardChanges(SdkClientToken.Default, out proposalResults);
                        }
                        // A false result here has already been followed by a discard, so the
                        // caller only needs to decide about the store.
                        return activateResult;
                    }
                }
                else
                {
                    Log.LogWarning("Application Persistence -Proposed setting changes failed validation; settings will not be re-applied.");
                    tuningSystem.DiscardChanges(SdkClientToken.Default, out proposalResults);
                    return false;
                }
            }
            else
            {
                Log.LogWarning("Application Persistence settings list was empty");                
                    // An empty or null list counts as success.
                    return true;
            }
        }

        /// <summary>
        /// Remaps per-core proposals when the set of disabled cores differs from the one stored
        /// with the persisted values. Per-core entries move to the core with the same APIC id or
        /// are dropped, and all other entries pass through unchanged.
        /// </summary>
        public static List<TuningProposal> _CompensateForDisabledCores(IEnumerable<TuningProposal> currentProposals, IApplicationPersistenceDevice persistenceDevice, IPlatformCores cores)
        {
            // Persisted core count: the entries in the stored core-to-APIC map plus the stored
            // number of enabled P-cores. For example, a 12-entry map and 8 P-cores give 20.
            var currentPhysicalCoreCount = persistenceDevice.PhysicalCoreIdToApicId.Count() + persistenceDevice.NumEnabledPerformanceCores;
            // Nothing to compensate for when the core disable mask is unchanged
            if (persistenceDevice.CoreDisableMask == cores.CoreDisableMask)
            {
                // With the same mask the core numbering is unchanged, so the proposals are
                // returned as a new list without remapping.
                return currentProposals.ToList();
            }

            // XTU supports disabling/enabling > 64 cores on certain platforms, but in practice there is not a
            // use case for disabling more than 64 logical cores. As so, this method does not support reconciling
            // proposals when the platform is XTU supported AND has greater than 64 cpu cores AND the persisted settings
            // were saved when a platform was present with more than 64 logical cores.
            if(cores.Count() > 64 || currentPhysicalCoreCount > 64)
            {
                Log.LogInformation("Cannot reconcile persistence and disabled cores on systems with >64 logical cores");
                // An empty list means nothing is restored at all, including controls that are not
                // per-core.
                return new List<TuningProposal>();
            }

            // newProposals collects the remapped per-core entries, and idsToRemove collects every
            // per-core id seen in the input, whether or not it found a new core.
            List<TuningProposal> newProposals = new List<TuningProposal>();
            List<uint> idsToRemove = new List<uint>();

            // eCores aren't part of hybrid controls, need to account for that offset
            List<CoreInformation> pCores = cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.Performance).ToList();
            List<CoreInformation> eCores = cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.Efficient).ToList();
            // In the stored map, E-cores are numbered after the enabled P-cores. With 8 P-cores,
            // the E-core control at list position 2 is looked up under map key 10.
            int eCoreOffset = persistenceDevice.NumEnabledPerformanceCores;

            // Each list holds one id per P-core; its entries are marked for removal and replaced
            // by whatever remaps to a live core.
            foreach (var controlIdList in ControlIdHelper.PerCorePerformanceCoreControlIdLists)
            {
                var oldProposals = currentProposals.Where(x => controlIdList.Contains(x.ControlId));
                foreach(var proposal in oldProposals)
                {
                    idsToRemove.Add(proposal.ControlId);
                }

                var moddedProposals = MatchProposalsToApicIds(currentProposals, controlIdList, pCores, 0, persistenceDevice.PhysicalCoreIdToApicId);
                newProposals = newProposals.Concat(moddedProposals).ToList();
            }

            // Same as the P-core pass, except that E-core positions are shifted by eCoreOffset
            // when reading the stored map.
            foreach (var controlIdList in ControlIdHelper.PerCoreECoreControlIdLists)
            {
                var oldProposals = currentProposals.Where(x => controlIdList.Contains(x.ControlId));
                foreach(var proposal in oldProposals)
                {
                    idsToRemove.Add(proposal.ControlId);
                }

                var moddedProposals = MatchProposalsToApicIds(currentProposals, controlIdList, eCores, eCoreOffset, persistenceDevice.PhysicalCoreIdToApicId);
                newProposals = newProposals.Concat(moddedProposals).ToList();
            }

            // Include any non-per-core proposals as remaining proposals, exclude any per core we've remapped
            var remainingProposals = currentProposals.Where(c => !idsToRemove.Contains(c.ControlId));
            // Remaining entries come first and remapped per-core entries follow.
            return remainingProposals.Concat(newProposals).ToList();
        }

        // Returns a proposal list where each entry of controlIds is bound to the archCore whose APIC
        // matches the APIC which is the reverse map of apicIdState.PhysicalCoreIdToApicId[index+physicalCoreOffset]
        static private IEnumerable<TuningProposal> MatchProposalsToApicIds(IEnumerable<TuningProposal> oldProposals, IEnumerable<uint> controlIds, IEnumerable<CoreInformation> archCores, int physicalCoreOffset, IReadOnlyDictionary<int, int> physicalCoreToApicId)
        {
            // Example: a control at position 3 in controlIds, with offset 0, reads stored APIC id
            // map[3]; if that APIC id is the second entry of archCores, the value moves to
            // controlIds[1]. An old core whose APIC id is not among archCores produces no entry.
            List<TuningProposal> remappedList = new List<TuningProposal>();

            foreach (var entry in oldProposals)
            {
                if (controlIds.Contains(entry.ControlId))
                {
                    int oldControlCoreIndex = 0;
                    // The position of the entry's id within controlIds is the old core index for
                    // that architecture.
                    for (; oldControlCoreIndex < controlIds.Count(); ++oldControlCoreIndex)
                    {
                        if (controlIds.ElementAt(oldControlCoreIndex) == entry.ControlId)
                        {
                            break;
                        }
                    }

                    // Converts the per-architecture position into the key used by the stored map.
                    oldControlCoreIndex = oldControlCoreIndex + physicalCoreOffset;

                    // The dictionary indexer throws if the stored map has no entry for this index.
                    int oldApicId = physicalCoreToApicId[oldControlCoreIndex];
                    Log.LogInformation($"Application Persistence looking to match control {entry.ControlId}:{oldControlCoreIndex} with APIC {oldApicId} to a new core. If no match is found it will be discarded.");
                    int newControlCoreIndex = 0;
                    // The position of each core in archCores is the new per-architecture index,
                    // and that position selects the new control id.
                    foreach (var apicIdState in archCores)
                    {
                        if (apicIdState.ApicId == oldApicId)
                        {
                            var newCoreControlId = controlIds.ElementAt(newControlCoreIndex);
                            Log.LogInformation($"  Found match {newCoreControlId}:{newControlCoreIndex}");
                            remappedList.Add(new TuningProposal() { ControlId = newCoreControlId, ProposedValue = entry.ProposedValue });

                        }

                        // Counts every core, matched or not, so the index tracks the position in
                        // archCores.
                        newControlCoreIndex++;
                    }
                }
            }

            return remappedList;
        }



        /// <summary>
        /// Changes proposalList in place and returns it. For each id present in both lists, the old
        /// entry is removed and the new value is appended at the end, so replaced entries move
        /// after the untouched ones.
        /// </summary>
        private List<TuningProposal> UpdateProposalListFromList(List<TuningProposal> proposalList, List<TuningProposal> newList)
        {
            foreach (var newEntry in newList)
            {
                var removedEntry = proposalList.FirstOrDefault(x => x.ControlId == newEntry.ControlId);
                // A default entry, or one with id 0, means FirstOrDefault found no entry with this
                // id, and the entry is skipped.
                if (!removedEntry.Equals(default(TuningProposal)) && removedEntry.ControlId != 0)
                {
                    proposalList.Remove(removedEntry);
                    proposalList.Add(new TuningProposal() { ControlId = newEntry.ControlId, ProposedValue = newEntry.ProposedValue });
                    Log.LogInformation($"Application Persistence replace control {ControlIdHelper.ControlIdToString(newEntry.ControlId)}, Proposed Value = {removedEntry.ProposedValue} with Boot Value = {newEntry.ProposedValue}");
                }
            }

            return proposalList;
        }

        private void OnSystemResumingFromSuspend(object sender, EventArgs e)
        {
            Log.LogImportant("Application Persistence -> Received System Resume Notification");

            // Active values are refreshed first, because hardware state may have changed during
            // sleep before the snapshot is reapplied.
            tuningSystem.RefreshActiveValuesFromHardwareAccess();
            if (this.tuningSystem.DoRestoreAtSuspend)
            {
                // Uses the sleep snapshot with onInitialize false, so no same-domain alignment
                // happens. A failure still clears the persistent store, not just the snapshot.
                if (!RestorePersistedSettings(_sleepTuningValues, false))
                {
                    Log.LogImportant("Failed restoration of persisted settings; clearing application persistence store.");
                    _persistenceDevice.ClearChanges();
                }
            }

            Log.LogImportant("Application Persistence -> Received System Resume Notification Complete");
        }

        private void OnSystemEnteringSuspend(object sender, EventArgs e)
        {
            Log.LogImportant("Application Persistence -> Received System Suspend Notification");

            if (this.tuningSystem.DoRestoreAtSuspend)
            {
                // The result is ignored; the snapshot taken inside is reapplied on resume even if
                // the rollback failed.
                this.RollBackToAtBootSettings();
            }

            Log.LogImportant("Application Persistence -> Received System Suspend Notification Complete");
        }

        private bool IsInteger(decimal value)
        {
            // Example: 42.5 floors to 42 and is not an integer; 42.0 stays 42.0 and is.
            return value.Equals(Math.Floor(value));
        }

        /// <summary>
        /// Rounds fractional per-core ratios down to whole numbers at shutdown. It discards pending
        /// changes, proposes the floor of each fractional active value, and activates with zero
        /// delay. Retries are turned off during the propose and activate steps and turned back on
        /// after them.
        /// </summary>
        private void RoundDownGranularRatios()
        {
            try
            {
                var proposal = new List<TuningProposal>();
                IList<TuningProposalResult> currentValidationResult;
                tuningSystem.DiscardChanges(SdkClientToken.Default, out currentValidationResult);

                // Only per-core ratio controls whose active value has a fractional part are
                // selected, so whole ratios are not re-proposed.
                var proposableTuningControls = tuningSystem.AvailableControls.Where(x => ControlIdHelper.IsPerCoreRatioControl(x.ControlId) && (!IsInteger(x.Active))).ToList();

                foreach (var tuningProposal in proposableTuningControls)
                {
                    Log.LogImportant($"Application Persistence -> rounding down control ID {tuningProposal.ControlId} from {tuningProposal.Active} to {Math.Floor(tuningProposal.Active)}");
                    proposal.Add(new TuningProposal() { ControlId = tuningProposal.ControlId, ProposedValue = Math.Floor(tuningProposal.Active) });
                }

                TimeoutController.DisableRetries();
                bool rebootRequired;
                IList<TuningProposalResult> proposalResults;
                if (tuningSystem.ProposeChange(proposal, SdkClientToken.Default, out proposalResults, out rebootRequired, false))
                {
                    Log.LogImportant($"Application Persistence -> Per-core ratios rounding down");
                    // Activation here passes a zero delay rather than the tuning delay constant
                    // used by the other activations.
                    tuningSystem.ActivateChanges(false, 0, SdkClientToken.Default);
                    Log.LogImportant($"Application Persistence -> Per-core ratio round-down complete");
                }
                else
                {
                    Log.LogImportant($"Application Persistence -> Failed to round down per-core ratios");
                }
                TimeoutController.EnableRetries();
            }
            catch (Exception e)
            {
                // Any exception is logged and not rethrown, so the shutdown handler continues.
                Log.LogCritical(@"Application Persistence -> Exception thrown attempting to round down granular ratios: ", e.ToString());
            }
        }

        /// <summary>
        /// Commits only when restore is enabled, and the ratio round-down below runs in every case
        /// after any commit.
        /// </summary>
        private void OnServiceShutDown(object sender, EventArgs e)
        {
            if (IsRestoreEnabled())
            {
                Log.LogImportant("Application Persistence -> Received Service Shutdown Notification");

                // The device is where _CompensateForDisabledCores later reads the stored core mask
                // and APIC map, so the current core layout is stored along with the values.
                _persistenceDevice.SetCoresCache(platformInfo.Cores);
                // Passes RebootPersistedControls along with the available controls, so the ids
                // Initialize added for this platform are part of the commit.
                _persistenceDevice.CommitChanges(tuningSystem.AvailableControls, RebootPersistedControls);
            }

            RoundDownGranularRatios();
        }
    }
}
