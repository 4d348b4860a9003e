/*
 * Wraps a tuning service connection as an IPerfTuneModel, keeping a local cache of TuningControl
 * objects that mirrors the service's controls. InitializeControls fills the cache and then checks
 * whether values written before the last restart took effect. UpdateControlsCacheFromSDK later
 * merges fresh service data into that same list in place. Proposals and discards are converted
 * between service result objects and XtuTuningChangeList using the cached control's units,
 * enumeration, ratio and trail length. Reboot writes an expected-apply file that CheckPendingApply
 * reads and deletes on the next initialisation, and service events are passed on through this
 * class's own events.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;


using PerfTuneCommon;

using PerfTuneCommon.DataClasses;

using PerfTuneCommon.Interfaces;

using BravaRex.Common;

using BravaRex.Core.Client;

using Intel.Overclocking.SDK.Event;

using Intel.Overclocking.SDK.Profile;

using Intel.Overclocking.SDK.Tuning;

using IntelOverclockingSDK.Common;

using Intel.Overclocking.SDK.ServiceInfo;

using System.Security.AccessControl;

using System.Windows;



namespace Xtu3ServiceLayer

{
    public class Xtu3PerfTuneModel : IPerfTuneModel

    {

        /// <summary>
        /// Control ids whose values are exchanged with the service multiplied by 1000 compared with
        /// the values held in TuningControl. AdjustProposedValue and GetProposedProfile multiply by
        /// 1000, and Reboot divides by 1000.
        /// </summary>
        private static readonly List<uint> VoltageOffsetControls = new List<uint>() { 34, 79, 83, 85, 112, 10003, 32003 };

        /// <summary>
        /// Raised by OnApplyChanges whenever the service reports an apply, whatever the reported
        /// status.
        /// </summary>
        public event Action OnStateChanged;
        /// <summary>
        /// Raised after UpdateControlsCacheFromSDK has run for a service refresh or wake-from-sleep
        /// event, so handlers see the updated cache.
        /// </summary>
        public event Action OnActiveStateChanged;
        /// <summary>
        /// Raised from OnProposeChanges with the service's proposal delta converted to TuningItems.
        /// </summary>
        public event ProposeProfileDelegate OnProposeStateChange;



        /// <summary>
        /// Null until InitializeControls runs; afterwards it holds the ids whose active value
        /// differed from the value recorded by Reboot.
        /// </summary>
        public List<uint> InvalidApplyIds { get; private set; }



        /// <summary>
        /// Tuning service connection taken from the client library; every proposal, apply, discard
        /// and control query goes through it.
        /// </summary>
        private ITuningLibrary connection;
        private IClientLibrary clientLibrary;
        private IEventBroadcastLibrary eventConnection;



        /// <summary>
        /// Read once in the constructor; CreateControl uses it to set IsUndervoltProtected, so a
        /// later change on the processor is not seen by this instance.
        /// </summary>
        private bool isUndervoltProtectionEnabled;

        /// <summary>
        /// Written by Reboot just before the restart, then read and deleted by CheckPendingApply
        /// during the next InitializeControls.
        /// </summary>
        private string expectedApplyPath = Path.Combine(FileSystemCommon.XtuTempDirectory, "expected_apply.txt");
        /// <summary>
        /// The control cache shared by every method here. It starts as an empty list, so event
        /// handlers that fire before InitializeControls find no controls and log each id as
        /// unknown.
        /// </summary>
        private List<TuningControl> tuningControls = new List<TuningControl>();

        private string _processorFamily;



        private string _processorModel;

        /// <summary>
        /// Loaded in InitializeControls before any control is converted; CreateControl takes
        /// default values from it when it is present.
        /// </summary>
        private XtuTuningProfile defaultProfile = null;

        /// <summary>
        /// The GUI's dispatcher when the GUI makes this model on its thread; null off the GUI.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher guiDispatcher = System.Windows.Threading.Dispatcher.FromThread(System.Threading.Thread.CurrentThread);


        /// <summary>
        /// Resolves the client library from the IoC container and defers to the main constructor.
        /// </summary>
        public Xtu3PerfTuneModel(bool directConnect) : this(directConnect, IoC.Resolve<IClientLibrary>())



        {



        }

        /// <summary>
        /// Stores the library references and subscribes to service events; no controls are loaded
        /// until InitializeControls is called.
        /// </summary>
        public Xtu3PerfTuneModel(bool directConnect, IClientLibrary clientLibrary)



        {



            this.clientLibrary = clientLibrary;



            // Save off library references



            connection = clientLibrary.Tuning;



            eventConnection = clientLibrary.EventBroadcastLibrary;



            // Subscribe to events



            isUndervoltProtectionEnabled = ServiceInfoLibrary.Instance.Processor.IsUnderVoltProtectionEnabled();



            // From this point the service can call the handlers, which read tuningControls and
            // raise this class's events.
            connection.OnProposeChanges += OnProposeChanges;



            connection.OnApplyChanges += OnApplyChanges;



            connection.OnActiveValuesRefresh += OnActiveValuesRefresh;



            // Wake from sleep is handled the same way as an active-values refresh, so the cache is
            // rebuilt from the service after resume.
            eventConnection.XtuWakeFromSleep += OnActiveValuesRefresh;



        }

        /// <summary>
        /// Rebuilds the cache from scratch each time it is called, replacing any earlier list, and
        /// resets InvalidApplyIds from the expected-apply file.
        /// </summary>
        public void InitializeControls()
        {
            _processorFamily = IoC.Resolve<IClientLibrary>().ServiceInfo.Processor.ProcessorFamily();
            _processorModel = IoC.Resolve<IClientLibrary>().ServiceInfo.Processor.ProcessorModel();
            tuningControls = new List<TuningControl>();

            // Loaded before the loop because CreateControl reads defaultProfile for each control's
            // default value.
            defaultProfile = IoC.Resolve<IProfileLibrary>().GetDefaultProfile();
            foreach (ClientTuningControl incomingControl in connection.GetAvailableControls())
            {
                // CreateControl returns null for controls it cannot convert; those are left out of
                // the cache and are not logged as found.
                TuningControl newControl = CreateControl(incomingControl);
                if (newControl != null)
                {
                    Logging.LogInfo($"Found control: {incomingControl.Name}");
                    tuningControls.Add(newControl);
                }
            }

            // The cache merge in UpdateControlsCacheFromSDK walks this list in step with a sorted
            // copy of the service's list, so the cache must stay in sorted order.
            tuningControls.Sort();

            // The values expected after the last restart can be checked once the controls hold
            // their active values.
            InvalidApplyIds = CheckPendingApply();

        }

        public List<TuningControl> GetAllControls()
        {
            return tuningControls;
        }

        public decimal GetCoreVoltageValue()
        {
            return connection.GetCoreVoltageValue();
        }

      

        /// <summary>
        /// Wraps a single control change in a one-item change list and sends it as a non-profile
        /// proposal, so voltage-offset scaling applies to it.
        /// </summary>
        public TuningResult ProposeChange(TuningControl control, TuningValue newValue, out XtuTuningChangeList newProfile)
        {
            XtuTuningChangeList proposalProfile = new XtuTuningChangeList();
            proposalProfile.ProposedValues.Add(new TuningItem(control.Id, newValue, true, control.IsRebootRequired));
            return ProposeChange(proposalProfile, false, out newProfile);
        }

        /// <summary>
        /// Returns the proposed value multiplied by 1000 for ids in VoltageOffsetControls when the
        /// value is below Constants.TuningControlDisabledValue. For example, a proposed 25 becomes
        /// 25000 if 25 is below that constant, and a value at or above it passes through unchanged.
        /// </summary>
        private static decimal AdjustProposedValue(TuningItem proposal)
        {
            decimal adjustedValue = proposal.ProposedValue.Value;
            // An id that does not parse as uint is never a voltage offset, so its value is
            // returned unscaled.
            if (uint.TryParse(proposal.ControlId, out uint controlId))
            {
                if (VoltageOffsetControls.Contains(controlId) && adjustedValue < Constants.TuningControlDisabledValue)
                {
                    adjustedValue *= 1000;
                }
            }
            return adjustedValue;
        }

        /// <summary>
        /// Converts the change list to service proposals, submits them, and rebuilds newProfile
        /// from the per-control results the service returns. Items whose id is unknown in the
        /// cache, or whose control is not settable, are dropped without a log entry before the
        /// service sees them.
        /// </summary>
        public TuningResult ProposeChange(XtuTuningChangeList profile, bool isProfile, out XtuTuningChangeList newProfile)



        {



            List<ClientTuningProposal> proposalList = new List<ClientTuningProposal>();



            // Convert the profile into the type our SDK expects



            foreach (TuningItem curItem in profile.ProposedValues)



            {
                // Convert.ToUInt32 throws on an id that is not a number, so such an item stops the
                // whole proposal before the cache lookup.
                uint id = Convert.ToUInt32(curItem.ControlId);
                decimal value = curItem.ProposedValue.Value;
                // Profile values are passed on as they are. GetProposedProfile already returns
                // voltage offsets multiplied by 1000, which is the form this path expects;
                // single-control proposals are scaled here instead.
                if (!isProfile)
                {
                    value = AdjustProposedValue(curItem);
                }

                ClientTuningProposal tuneProposal = new ClientTuningProposal
                {
                    Id = id,
                    Value = value
                };

                // Each item costs a linear search of the cache by string id.
                TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.ControlId);

                if (control != null && control.IsSettable)
                {
                    proposalList.Add(tuneProposal);
                }
            }



            // Actually perform the proposal



            bool requiresReboot = false;



            List<ClientTuningProposalResult> proposalResults;



            newProfile = new XtuTuningChangeList();



            // The final false argument is passed unchanged to the service; newProfile has already
            // been created, so callers get an empty list rather than null when the service returns
            // no results.
            TuningResult result = connection.ProposeChange(proposalList, out proposalResults, out requiresReboot, isProfile, false);



            // Convert the results back to the common core format



            if (proposalResults != null && proposalResults.Count() != 0)



            {



                // The reboot flag comes from the service's overall answer, while each item below
                // also carries its own RebootRequired flag.
                newProfile.RebootRequired = requiresReboot;



                newProfile.ProposedValues = new List<TuningItem>();



                foreach (ClientTuningProposalResult curItem in proposalResults)



                {
                    // Results are matched to cached controls by id so their raw values can be
                    // formatted with that control's units, enumeration, ratio and trail length.
                    TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());



                    // A result for a control that is not cached is logged and left out of
                    // newProfile, so newProfile can have fewer items than the service returned.
                    if (control == null)



                    {



                        Logging.LogError(string.Format("Unable to find control from proposal result for id: {0}", curItem.Id.ToString()));



                        continue;



                    }



                    TuningValue newValue = ProfileHelperMethods.CreateTuningValue(curItem.Id, curItem.Value, control.Units, control.Enumeration, control.Ratio, control.TrailLength, true);



                    newProfile.ProposedValues.Add(new TuningItem(curItem.Id.ToString(), newValue, curItem.Enabled, curItem.RebootRequired));

                }

            }


            return result;



        }



        /// <summary>
        /// Passes straight to the service; whether a restart happens is decided by forceRestart and
        /// the service.
        /// </summary>
        public TuningResult Apply(bool forceRestart)



        {



            return connection.ApplyChanges(forceRestart);



        }



        /// <summary>
        /// Asks the service to drop pending proposals and converts the values it returns. Results
        /// for ids not in the cache are skipped without logging.
        /// </summary>
        public void DiscardChanges(out XtuTuningChangeList newProfile)
        {
            newProfile = new XtuTuningChangeList();

            // Call the SDK to discard the changes
            List<ClientTuningProposalResult> proposalResults = connection.DiscardChanges();

            // Convert the results back to the common core format
            foreach (ClientTuningProposalResult curItem in proposalResults)

            {
                TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());
                if (control != null)
                {
                    // RebootRequired is set from the cached control's flag, so one
                    // reboot-requiring control in the results marks the whole list.
                    if (control.IsRebootRequired)
                    {
                        newProfile.RebootRequired = true;
                    }

                    TuningValue newValue = ProfileHelperMethods.CreateTuningValue(curItem.Id, curItem.Value, control.Units, control.Enumeration, control.Ratio, control.TrailLength, true);

                    newProfile.ProposedValues.Add(new TuningItem(curItem.Id.ToString(), newValue, curItem.Enabled, curItem.RebootRequired));
                }
            }
        }

        /// <summary>
        /// Records every pending boot-time change in the expected-apply file and then asks the
        /// service to restart. Any failure while building or writing the file is only logged, and
        /// the restart is requested in every case.
        /// </summary>
        public void Reboot()
        {
            try
            {
                List<ClientTuningControl> controls = connection.GetAvailableControls();
                // Keeps controls whose proposed value differs from their boot value and that are
                // enabled and writable; these are the values expected to be in effect after the
                // restart.
                IEnumerable<ClientTuningControl> allBootTuneResults = from p in controls
                                                                      where p.ProposedValue != p.BootValue &&
                                                                       p.Enabled &&
                                                                       !p.ReadOnly
                                                                      select p;

                List<PendingApplyItem> applyItems = new List<PendingApplyItem>();
                foreach (ClientTuningControl curItem in allBootTuneResults)
                {
                    // Real-time memory controls are left out of the file, so CheckPendingApply
                    // never reports them.
                    if (ControlIdHelper.RealTimeMemoryControlsList.Contains(curItem.Id))
                    {
                        // Do not report expected application for realtime memory values
                        continue;
                    }

                    // Voltage offsets are stored divided by 1000 so the recorded value matches the
                    // scale of TuningControl.ActiveValue. For example, a proposed 25000 is written
                    // as "25" and later compared with an active value of 25.
                    if (VoltageOffsetControls.Contains(curItem.Id))
                    {
                        applyItems.Add(new PendingApplyItem() { Id = curItem.Id, Value = Convert.ToString(curItem.ProposedValue / 1000) });
                        Logging.LogImportant(string.Format("Proposal contained id: {0} Proposed Value: {1} Active Value: {2} Boot Value: {3}", curItem.Id, (curItem.ProposedValue / 1000), (curItem.ActiveValue / 1000), (curItem.BootValue / 1000)));
                    }
                    else
                    {
                        applyItems.Add(new PendingApplyItem() { Id = curItem.Id, Value = curItem.ProposedValue.ToString() });
                        Logging.LogImportant(string.Format("Proposal contained id: {0} Proposed Value: {1} Active Value: {2} Boot Value: {3}", curItem.Id, curItem.ProposedValue, curItem.ActiveValue, curItem.BootValue));
                    }
                }
                PipeSerializer<PendingApplyItem> serializer = new PipeSerializer<PendingApplyItem>();
                string pendingApplyString = serializer.SerializeToPipes(applyItems);
                // File.CreateText creates or overwrites the file, so only the most recent reboot's
                // expectations are kept.
                using (StreamWriter writeFile = File.CreateText(expectedApplyPath))
                {
                    // The file's access control is set before any content is written. Where files
                    // have none (Mono), the content is written all the same.
                    try
                    {
                    File.SetAccessControl(expectedApplyPath, new FileSecurity(expectedApplyPath, AccessControlSections.Audit));
                    }
                    catch (PlatformNotSupportedException)
                    {
                    }
                    writeFile.Write(pendingApplyString);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError($"{ex}Exception occurred trying to write out pending apply");
            }
            // Called outside the try block, so the restart request goes ahead even when the file
            // could not be written.
            connection.Restart();
        }

        /// <summary>
        /// Builds a change list from the cached proposed values without asking the service for
        /// fresh data.
        /// </summary>
        public XtuTuningChangeList GetProposedProfile()
        {
            Contract.Assert(tuningControls != null, "tuningControls list should not be null.");
            XtuTuningChangeList proposedProfile = new XtuTuningChangeList();
            proposedProfile.ProposedValues = new List<TuningItem>();
            foreach (TuningControl curItem in tuningControls)
            {
                TuningValue curValue = curItem.ProposedValue;
                if (uint.TryParse(curItem.Id, out uint incomingControlId))
                {
                    // Voltage offsets below the disabled value are multiplied by 1000, which puts
                    // them in the form ProposeChange passes unchanged when isProfile is true. The
                    // display text is kept as it is.
                    if (VoltageOffsetControls.Contains(incomingControlId) && curItem.ProposedValue.Value < Constants.TuningControlDisabledValue)
                    {
                        curValue = new TuningValue { Value = curItem.ProposedValue.Value * 1000, Display = curItem.ProposedValue.Display };
                    }
                }

                TuningItem storeValue = new TuningItem(curItem.Id, curValue, curItem.IsEnabled, curItem.IsRebootRequired);
                proposedProfile.ProposedValues.Add(storeValue);
            }

            return proposedProfile;
        }

        /// <summary>
        /// Unlike GetProposedProfile, this refreshes the cache from the service first, so the
        /// returned active values are current.
        /// </summary>
        public XtuTuningChangeList GetActiveProfile()
        {
            Contract.Assert(tuningControls != null, "tuningControls must not be null.");
            XtuTuningChangeList activeProfile = new XtuTuningChangeList();
            UpdateControlsCacheFromSDK();

            activeProfile.ProposedValues = new List<TuningItem>();
            foreach (TuningControl curItem in tuningControls)
            {
                TuningItem storeValue = new TuningItem(curItem.Id, curItem.ActiveValue, curItem.IsEnabled, curItem.IsRebootRequired);
                activeProfile.ProposedValues.Add(storeValue);
            }

            return activeProfile;
        }

        /// <summary>
        /// Merges the service's current controls into the cache in place, keeping existing
        /// TuningControl objects so that objects already handed out get NotifyValuesUpdated. Both
        /// lists are walked together in ascending id order; ids only in the service list are
        /// inserted and ids only in the cache are removed. For example, with cache ids 1,3,5 and
        /// service ids 1,2,5,6: 1 matches, 2 is inserted before 3, 3 is removed when 5 is reached,
        /// 5 matches, and 6 is appended past the cache's end, giving 1,2,5,6.
        /// </summary>
        private void UpdateControlsCacheFromSDK()
        {
            Log.LogInformation("Updating Controls Cache from SDK");
            List<ClientTuningControl> sdkControls = connection.GetAvailableControls();
            sdkControls.Sort();
            IEnumerable<string> sdkControlIds = sdkControls.Select(x => x.Id.ToString());

            // Both indexes advance together because each pass ends with the two positions on the
            // same id, or with an entry added or removed.
            for (int myIndex = 0, sdkIndex = 0; myIndex < tuningControls.Count || sdkIndex < sdkControls.Count; myIndex++, sdkIndex++)
            {
                // A false return means the entry at myIndex has an id that is not a uint and could
                // not be skipped, and the merge stops there with the rest of the cache left as it
                // was.
                if (!IncrementIndexToNextUintControlId(tuningControls, ref myIndex, out uint myId))
                    return;

                // Once the service list is used up, each remaining cache entry is removed in turn.
                if (sdkIndex >= sdkControls.Count)
                {
                    Log.LogInformation("  Removing " + tuningControls[myIndex].Id + " because we are past the last control found in the SDK.");
                    tuningControls.RemoveAt(myIndex);
                    // The next entry has moved into this place, so it is looked at next.
                    myIndex--;
                    continue;
                }

                // The rest of the loop deals with updating the current entries.
                var sdkControl = sdkControls[sdkIndex];

                // Past the cache's end, each remaining service control is appended; a control
                // CreateControl rejects is simply not added.
                if (myIndex >= tuningControls.Count)
                {
                    Log.LogInformation("  Adding " + ControlIdHelper.ControlIdToString(sdkControl.Id) + " because we're past the cache index.");
                    TuningControl newControl = CreateControl(sdkControl);
                    if (newControl != null) tuningControls.Add(newControl);
                    continue;
                }

                // Inner loops bring the two ids into line: larger service ids mean the cache holds
                // controls the service no longer reports, and smaller ones mean the service has
                // controls the cache lacks.
                while (sdkControl.Id != myId)
                {
                    // Removing at myIndex brings the next cache entry into place, so the index is
                    // read again rather than advanced. Past the end this gives uint.MaxValue,
                    // which sends the service control to the insert loop below.
                    while (sdkControl.Id > myId)
                    {
                        Log.LogInformation($"  Removing control {myId} because it is no longer present in the SDK list (> {myId}).");
                        tuningControls.RemoveAt(myIndex);

                        if (!IncrementIndexToNextUintControlId(tuningControls, ref myIndex, out myId))
                            return;
                    }
                    // Inserting at myIndex and setting myId to the service id ends this loop and
                    // makes the ids match for the update step.
                    while (sdkControl.Id < myId)
                    {
                        Log.LogInformation($"  Adding {ControlIdHelper.ControlIdToString(sdkControl.Id)} because it's less than my next id {myId} and so not in my cache");
                        TuningControl newControl = CreateControl(sdkControl);
                        if (newControl != null)
                        {
                            // The inserted control was built from the service's current data, so
                            // the comparison below normally finds nothing to update.
                            tuningControls.Insert(myIndex, newControl);
                            myId = sdkControl.Id;
                        }
                        else
                        {
                            // When a service control cannot be converted, the next service control
                            // is tried against the same cache position. Past the service's last,
                            // the cache entries left are no longer reported.
                            sdkIndex++;
                            if (sdkIndex == sdkControls.Count)
                            {
                                tuningControls.RemoveRange(myIndex, tuningControls.Count - myIndex);
                                return;
                            }
                            sdkControl = sdkControls[sdkIndex];
                        }
                    }
                }
                // Always true when reached, because the loops above only exit once the ids are
                // equal or by returning.
                if (sdkControl.Id == myId)
                {
                    var xtuTuningControl = tuningControls[myIndex];

                    TuningValue sdkProposedValue = ProfileHelperMethods.CreateTuningValue(sdkControl.Id, sdkControl.ProposedValue, sdkControl.Units, sdkControl.Enumeration, sdkControl.Ratio, sdkControl.TrailLength, true);
                    TuningValue sdkActiveValue = ProfileHelperMethods.CreateTuningValue(sdkControl.Id, sdkControl.ActiveValue, sdkControl.Units, sdkControl.Enumeration, sdkControl.Ratio, sdkControl.TrailLength, true);
                    bool sdkIsEnabled = sdkControl.Enabled;
                    bool sdkSettable = !sdkControl.ReadOnly;

                    // The cache object is only changed, and only notifies, when at least one of
                    // the four compared properties differs.
                    if (xtuTuningControl.ProposedValue != sdkProposedValue
                        || xtuTuningControl.ActiveValue != sdkActiveValue
                        || xtuTuningControl.IsEnabled != sdkIsEnabled
                        || xtuTuningControl.IsSettable != sdkSettable)
                    {
                        Log.LogInformation($"    Diff found. P:{xtuTuningControl.ProposedValue}<-{sdkProposedValue} A:{xtuTuningControl.ActiveValue}<-{sdkActiveValue} E:{xtuTuningControl.IsEnabled}<-{sdkIsEnabled} S:{xtuTuningControl.IsSettable}<-{sdkSettable}");

                        // A proposed value the service reports but which is not among the
                        // control's possible values is added so the value can still be picked. The
                        // index of the first larger value is used, which keeps an ascending list
                        // in order.
                        if (xtuTuningControl.ProposedValue != sdkProposedValue && !xtuTuningControl.PossibleValues.Any(x => x == sdkProposedValue))
                        {
                            // FindIndex returns -1 when no possible value is larger, so the new
                            // value goes at the end.
                            int i = xtuTuningControl.PossibleValues.FindIndex(x => x.Value > sdkProposedValue.Value);
                            Log.LogInformation($"      Adding {sdkProposedValue.Value} to possible values.");
                            if (i == -1)
                            {
                                xtuTuningControl.PossibleValues.Add(sdkProposedValue);
                            }
                            else
                            {
                                xtuTuningControl.PossibleValues.Insert(i, sdkProposedValue);
                            }
                        }
                        // The active value is added only when it also differs from the proposed
                        // value, since an equal proposed value was already added above.
                        if (xtuTuningControl.ActiveValue != sdkActiveValue && sdkProposedValue != sdkActiveValue && !xtuTuningControl.PossibleValues.Any(x => x == sdkActiveValue))
                        {
                            int i = xtuTuningControl.PossibleValues.FindIndex(x => x.Value > sdkActiveValue.Value);
                            if (i == -1)
                            {
                                xtuTuningControl.PossibleValues.Add(sdkActiveValue);
                            }
                            else
                            {
                                xtuTuningControl.PossibleValues.Insert(i, sdkActiveValue);
                            }
                            Log.LogInformation($"      Adding {sdkActiveValue.Value} to possible values.");
                        }
                        // Values are assigned before NotifyValuesUpdated so listeners read the new
                        // state.
                        xtuTuningControl.ProposedValue = sdkProposedValue;
                        xtuTuningControl.ActiveValue = sdkActiveValue;
                        xtuTuningControl.IsEnabled = sdkIsEnabled;
                        xtuTuningControl.IsSettable = sdkSettable;
                        xtuTuningControl.NotifyValuesUpdated();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the cache id at myIndex as a uint, skipping entries whose id does not parse, and
        /// returns whether a uint id was found. The skip only runs for positions after the first
        /// entry and before the last; a non-numeric id at either end gives false.
        /// </summary>
        private bool IncrementIndexToNextUintControlId(List<TuningControl> tuningControls, ref int myIndex, out uint myId)
        {
            // Past the end of the cache there is no id to read: it counts as the highest, so the
            // merge goes on to add the service's remaining controls.
            if (myIndex >= tuningControls.Count)
            {
                myId = uint.MaxValue;
                return true;
            }

            // myId is set by TryParse even when parsing fails, so callers must check the return
            // value before using it.
            var isUint = uint.TryParse(tuningControls[myIndex].Id, out myId);
            // Each skipped entry stays in the cache unchanged; myIndex moves past it, so the
            // caller continues from the later position.
            while (!isUint && myIndex < (tuningControls.Count - 1) && myIndex > 0)
            {
                Log.LogInformation("    Skipping check on " + tuningControls[myIndex].Id + " because it is not a uint.");
                myIndex++;
                isUint = uint.TryParse(tuningControls[myIndex].Id, out myId);
            }
            return isUint;
        }

        /// <summary>
        /// One record of the expected-apply file: a control id and the value expected to be active
        /// after the restart, written as text by PipeSerializer.
        /// </summary>
        public class PendingApplyItem
        {
            public uint Id { get; set; }



            public string Value { get; set; }
        }



        /// <summary>
        /// Converts a service control into a TuningControl and returns null for a null input, a
        /// missing name or category, a toggle with the wrong number of supported values, or any
        /// exception during conversion. Callers rely on the null to leave the control out of the
        /// cache.
        /// </summary>
        private TuningControl CreateControl(ClientTuningControl control)



        {
            try
            {
                if (control == null)
                {
                    return null;
                }

                TuningControl newControl = new TuningControl();
                newControl.Id = control.Id.ToString();
                string units = control.Units;
                string enumeration = control.Enumeration;
                newControl.Units = control.Units;
                newControl.Enumeration = control.Enumeration;
                newControl.Ratio = control.Ratio;
                newControl.TrailLength = control.TrailLength;
                newControl.ActiveValue = ProfileHelperMethods.CreateTuningValue(control.Id, control.ActiveValue, units, enumeration, control.Ratio, newControl.TrailLength, true);
                newControl.ProposedValue = ProfileHelperMethods.CreateTuningValue(control.Id, control.ProposedValue, units, enumeration, control.Ratio, newControl.TrailLength, true);
                newControl.BootValue = ProfileHelperMethods.CreateTuningValue(control.Id, control.BootValue, units, enumeration, control.Ratio, newControl.TrailLength, true);
                // The default comes from the default profile's item for this id when one exists,
                // otherwise from the service control's own default. Memory.XMP controls get no
                // DefaultValue here at all.
                if (defaultProfile != null && control.Category != "Memory.XMP")
                {
                    TuningItem defaultItem = defaultProfile.TuningProfile.ProposedValues.FirstOrDefault(x => x.ControlId.Equals(newControl.Id));

                    // When no matching item is found, FirstOrDefault yields the default value,
                    // which is detected here through its null ControlId.
                    if (defaultItem.Equals(null) || defaultItem.ControlId == null)
                    {
                        newControl.DefaultValue = ProfileHelperMethods.CreateTuningValue(control.Id, control.DefaultValue, units, enumeration, control.Ratio, newControl.TrailLength, true);
                    }
                    else
                    {
                        newControl.DefaultValue = ProfileHelperMethods.CreateTuningValue(control.Id, defaultItem.ProposedValue.Value, units, enumeration, control.Ratio, newControl.TrailLength, true);
                    }
                }
                else if (control.Category != "Memory.XMP")
                {
                    // Reached when no default profile was loaded.
                    newControl.DefaultValue = ProfileHelperMethods.CreateTuningValue(control.Id, control.DefaultValue, units, enumeration, control.Ratio, newControl.TrailLength, true);
                }

                newControl.Category = control.Category;

                // ShowDisabled is true only when the service string is exactly "true"; case
                // differences and null both give false.
                newControl.ShowDisabled = control.ShowDisabled != null && control.ShowDisabled.Equals("true") ? true : false;

                newControl.Name = control.Name != null ? control.Name : string.Empty;



                // Controls with an empty or whitespace name or category are rejected, so they
                // never reach the cache.
                if (newControl.Category == null || newControl.Category == null || newControl.Name.Trim() == string.Empty || newControl.Category.Trim() == string.Empty)



                {
                    return null;
                }

                // Any other ControlType string leaves the enum at its default value, and the
                // control is still kept.
                switch (control.ControlType)

                {
                    case "Range":
                        newControl.ControlType = ControlType.Range;
                        break;

                    case "Toggle":
                        newControl.ControlType = ControlType.YesNo;
                        break;

                    case "ReadOnly":
                        newControl.ControlType = ControlType.ReadOnly;
                        break;

                    case "DriveRange":
                        newControl.ControlType = ControlType.DriveRange;
                        break;

                    case "DriveThreeWay":
                        newControl.ControlType = ControlType.DriveThreeWayToggle;
                        break;

                    case "DriveOnOff":
                        newControl.ControlType = ControlType.DriveYesNo;
                        break;

                    case "ThreeWayToggle":
                        newControl.ControlType = ControlType.ThreeWayToggle;
                        break;
                }

                newControl.TuningOrder = control.CategoryOrder;



                newControl.Description = control.Description;

                // Every converted control is marked for display.
                newControl.IsDisplayedInDap = true;

                newControl.IsEnabled = control.Enabled;



                newControl.IsSettable = !control.ReadOnly;

                newControl.IsRebootRequired = control.RequiresReboot;



                newControl.PossibleValues = new List<TuningValue>();
                newControl.IsFavoredCore = control.IsFavoredCore;

                // Supported values are formatted in the order the service gives them;
                // UpdateControlsCacheFromSDK later inserts extra values by value order.
                control.SupportedValues.ForEach(p => newControl.PossibleValues.Add(ProfileHelperMethods.CreateTuningValue(control.Id, p, units, enumeration, control.Ratio, newControl.TrailLength, true)));

                // A yes/no control is accepted with either 2 or 3 supported values; any other
                // count rejects it.
                if (newControl.ControlType == ControlType.YesNo && control.SupportedValues.Count != 2 && !(control.SupportedValues.Count == 3))



                {



                    Logging.LogError(String.Format("On off control did not have 2 values. Id: {0}, Values Found: {1}", control.Id, control.SupportedValues.Count));



                    return null;



                }
                // A three-way toggle is accepted only with exactly 3 supported values.
                if (newControl.ControlType == ControlType.ThreeWayToggle && !(control.SupportedValues.Count == 3))

                {

                    Logging.LogError(String.Format("Three way toggle control did not have 3 values. Id: {0}, Values Found: {1}", control.Id, control.SupportedValues.Count));

                    return null;

                }



                // True only when protection was found enabled at construction and this id is in
                // the protected list.
                newControl.IsUndervoltProtected = (isUndervoltProtectionEnabled && ControlIdHelper.UndervoltProtectedControls.Contains(control.Id)) ? true : false;



                return newControl;
            }
            catch (Exception ex)
            {
                // The exception is logged together with the control id and the method returns
                // null, so one bad control does not stop the others from loading.
                Logging.LogError($"{ex}Unknown exception while converting control: {control.Id}");
            }
            return null;
        }

        /// <summary>
        /// Converts the service's proposal delta into a change list and raises
        /// OnProposeStateChange. A null delta still raises the event, with an empty list that
        /// carries the reboot flag.
        /// </summary>
        private void OnProposeChanges(List<ClientTuningProposalResult> proposalDelta, bool requiresReboot)

        {
            XtuTuningChangeList newProfile = new XtuTuningChangeList();
            newProfile.RebootRequired = requiresReboot;
            newProfile.ProposedValues = new List<TuningItem>();

            if (proposalDelta != null)
            {
                foreach (ClientTuningProposalResult curItem in proposalDelta)

                {
                    TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());

                    if (control == null)

                    {
                        Logging.LogError(string.Format("Unable to find control from proposal result for id: {0}", curItem.Id.ToString()));

                        continue;

                    }

                    TuningValue newValue = ProfileHelperMethods.CreateTuningValue(curItem.Id, curItem.Value, control.Units, control.Enumeration, control.Ratio, control.TrailLength, true);

                    newProfile.ProposedValues.Add(new TuningItem(curItem.Id.ToString(), newValue, curItem.Enabled, curItem.RebootRequired));

                }
            }

            OnProposeStateChange?.Invoke(newProfile);
        }

        /// <summary>
        /// The status is not looked at; listeners are told that state changed and must query the
        /// model themselves.
        /// </summary>
        private void OnApplyChanges(ApplyChangeStatus acs_Status)



        {
            OnStateChanged?.Invoke();


        }
                /// <summary>
                /// Runs at the end of InitializeControls. It compares each recorded value with the
                /// cached active value and returns the ids whose values did not take effect. Values
                /// that cannot be parsed and unknown ids are skipped.
                /// </summary>
                private List<uint> CheckPendingApply()



        {



            List<uint> returnList = new List<uint>();



            // With no file there is nothing to check or delete, and the empty list marks no
            // invalid ids.
            if (!File.Exists(expectedApplyPath))



            {



                Logging.LogInfo("No expected apply found, skipping checK");



                return returnList;



            }


            // All reading and comparing is inside one try, so a read or parse failure logs an
            // error and returns whatever ids were collected before it.
            try
            {
                using (StreamReader reader = File.OpenText(expectedApplyPath))
                {
                    string incomingFile = reader.ReadToEnd();
                    PipeSerializer<PendingApplyItem> deserializer = new PipeSerializer<PendingApplyItem>();
                    List<PendingApplyItem> result = deserializer.DeserializeFromPipes(incomingFile);
                    // This early return still runs the finally block, so even an unreadable file
                    // is deleted and checked only once.
                    if (result == null)
                    {
                        Logging.LogError("Deserializing expected apply file yielded a null result");
                        return returnList;
                    }

                    foreach (PendingApplyItem curItem in result)
                    {
                        Logging.LogInfo($"Checking pending apply for ");
                        TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());
                        if (control == null)
                        {
                            Logging.LogError(string.Format("Unable to find expected control when checking apply, id: {0}", curItem.Id.ToString()));
                            continue;
                        }
                        // Values that do not parse as decimal are skipped, so those ids are never
                        // reported as invalid.
                        if (decimal.TryParse(curItem.Value, out decimal expectedPendingValue))
                        {
                            // Decimal equality compares numeric value, so "25.0" and an active
                            // value of 25 count as a match.
                            if (!control.ActiveValue.Value.Equals(expectedPendingValue))
                            {
                                returnList.Add(curItem.Id);
                                Logging.LogInfo("Tuning control active value : " + control.ActiveValue.Value.ToString() + ", Expected Value : " + expectedPendingValue.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)



            {
                Logging.LogError($"{ex}Exception occurred checking pending apply file");
            }
            finally
            {
                // The file is deleted whatever happened above, so each restart's expectations are
                // checked at most once.
                try
                {
                    File.Delete(expectedApplyPath);
                }
                catch (Exception ex)
                {
                    Logging.LogError($"{ex}Exception occurred deleting expected apply file");
                }
            }


            return returnList;



        }



        /// <summary>
        /// Passes straight to the service connection.
        /// </summary>
        public TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio)



        {



            return connection.SetRatiosBeforeCharacterization(ratio, isFirstRatio);



        }



        /// <summary>
        /// Passes straight to the service connection.
        /// </summary>
        public TuningResult RestoreRatiosAfterCharacterization()



        {



            return connection.RestoreRatiosAfterCharacterization();



        }



        /// <summary>
        /// Reads and writes the service's restore-at-boot flag directly; nothing is stored in this
        /// class.
        /// </summary>
        public bool EnableBootPersistence



        {



            get



            {



                return connection.DoRestoreUserValuesAtBoot;



            }



            set



            {



                connection.DoRestoreUserValuesAtBoot = value;



            }



        }



       
        private void OnActiveValuesRefresh()

        {
            // Refresh and wake-from-sleep events may arrive on a non-UI thread. The cache update
            // and notification are marshalled to the WPF dispatcher because the controls feed the
            // display. Off the GUI they run on the calling thread, and the WPF call, in a method
            // of its own, is never compiled (Mono has no PresentationFramework to compile it with).
            if (guiDispatcher == null)
            {
                UpdateControlsCacheFromSDK();
                OnActiveStateChanged?.Invoke();
                return;
            }

            // Dispatcher.Invoke runs the delegate synchronously, so the event thread waits until
            // the cache update and notification have finished on the GUI thread.
            InvokeOnGui();

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            void InvokeOnGui()
            {
            // Uses the application's dispatcher, not the stored guiDispatcher, which is only
            // checked for null above.
            Application.Current.Dispatcher.Invoke(
            () =>
            {
                UpdateControlsCacheFromSDK();
                OnActiveStateChanged?.Invoke();
            });
            }
        }

        /// <summary>
        /// Only forwards the request with a false argument; the cache is not updated here but by
        /// GetActiveProfile or by the refresh event handler.
        /// </summary>
        public void RefreshActiveValues()

        {
            connection.RefreshActiveValuesFromHardwareAccess(false);

        }
    }
}
