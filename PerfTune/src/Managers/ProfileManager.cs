/*
 * Keeps the user's tuning profiles in step across the profile store, the profile library and the
 * tuning manager. Construction loads the stored list, deletes profiles that share a name and
 * exports the default profile once. Saves take the active tuning values or an imported profile and
 * pass through CreateOrUpdateProfile, which filters controls and either updates the profile with a
 * matching name or creates a new one. Imports are proposed by the library, shown in a summary
 * dialog and then saved or removed, and the importingProfile flag carries the import state into
 * SaveNewProfile. Proposing compares profile values with the active and pending ones before
 * handing a change list to the tuning manager, and changes to the list raise OnProfilesChanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Windows;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTune.ViewModels;
using IntelOverclockingSDK.Common;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using Intel.Overclocking.SDK.ServiceInfo;
using System.Globalization;
using Intel.Benchmark.SDK.Profile;
using XtuCoreClient;
namespace PerfTune.Managers
{
    public class ProfileManager : IProfileManager
    {
        #region Private Declarations
        /// <summary>
        /// Control ids that SaveActiveValuesAsProfile treats apart from the others: their active
        /// values get multiplied by 1000 before saving. The ids are kept as strings because
        /// TuningItem.ControlId is compared as a string.
        /// </summary>
        static readonly List<string> VoltageOffsetControls = new List<string>()
        {
            34u.ToString(),
            79u.ToString(),
            83u.ToString(),
            85u.ToString(),
            112u.ToString(),
            10003u.ToString(),
            32003u.ToString()
        };

        /// <summary>
        /// Instance initializer that reads the static xmpMemoryControl list declared below it.
        /// Static initializers run before any instance constructor, so the list is already filled
        /// even though it appears later in the text. CreateOrUpdateProfile drops every item whose
        /// control id is in this list.
        /// </summary>
        private readonly List<string> ControlIdsBannedFromProfiles = new List<string>() { 3489660933u.ToString(), 3489660934u.ToString() }.Concat(
            xmpMemoryControl).ToList();
        /// <summary>
        /// Used only by UpdateAppProfilesOnDelete to remove process and profile pairs.
        /// </summary>
        private IMidnightCanyonManager midnightCanyonMgr = null;
        /// <summary>
        /// XMP control ids from ControlIdHelper, turned into strings so they can be joined with the
        /// banned list above.
        /// </summary>
        private static List<string> xmpMemoryControl = BravaRex.Common.ControlIdHelper.GetXmpControls().Select(x => x.ToString()).ToList();
        #endregion

        #region Public Declarations

        /// <summary>
        /// Raised after a profile is created, updated, renamed, reordered or deleted so that
        /// listeners can reload the list.
        /// </summary>
        public event Action OnProfilesChanged;
        public event Action OnProfileImported;
        /// <summary>
        /// ImportAndProposeProfile raises this with an empty string after every import attempt,
        /// whatever the result.
        /// </summary>
        public event SelectedIndexChangedHandler OnSelectedIndexChanged;
        /// <summary>
        /// Carries the old and the new name. UpdateProfileName raises it even when the store skips
        /// the rename because the profile is read-only.
        /// </summary>
        public event Action<string, string> OnProfileRenamed;
        public const string DefaultProfileName = "Defaults";
        public const string LastKnownGoodProfileName = "LastKnownGoodConfig";
        /// <summary>
        /// Placeholder written into the benchmark score, frequency and temperature fields when no
        /// benchmark data is available.
        /// </summary>
        private const string NOSCORE = "- -";

        #endregion

        /// <summary>
        /// Parameterless constructor that takes every dependency from the IoC container and passes
        /// them to the main constructor.
        /// </summary>
        public ProfileManager()
            : this(IoC.Resolve<IFilePicker>(),
            IoC.Resolve<IClientLibrary>(),
            IoC.Resolve<IProfilesModel>(),
            IoC.Resolve<IManualTuningManager>(),
            IoC.Resolve<IStateManager>(),
            IoC.Resolve<IInputManager>(),
            IoC.Resolve<IMessageBox>(),
            IoC.Resolve<IOperationNotifier>())
        {
        }

        /// <summary>
        /// Order of the steps matters: profileLibrary and serviceInfo come from the client library,
        /// and LoadProfiles must run before the default export because LoadProfiles is what sets
        /// DefaultProfile.
        /// </summary>
        public ProfileManager(IFilePicker fp, IClientLibrary cl, IProfilesModel pm, IManualTuningManager mtm, IStateManager sm, IInputManager im, IMessageBox msg, IOperationNotifier operationNotifier)
        {
            profilesModel = pm;
            filePicker = fp;
            clientLibrary = cl;
            profileLibrary = this.clientLibrary.ProfileLibrary;
            serviceInfo = this.clientLibrary.ServiceInfo;
            stateManager = sm;
            tuningManager = mtm;
            inputManager = im;
            messageBox = msg;
            _operationNotifier = operationNotifier;

            // engineeringSample starts as true and is cleared only when the service reports an
            // empty string or exactly "False", so any other string leaves it set.
            string engSample = this.clientLibrary.ServiceInfo.ServiceInfo.IsEngineeringSample();
            if (string.IsNullOrEmpty(engSample) || engSample.Equals(bool.FalseString))
            {
                engineeringSample = false;
            }

            // Deletes duplicate-named profiles and adjusts benchmark-related flags before anything
            // else reads the list.
            LoadProfiles();

            if (DefaultProfile != null)
            {
                // ExportDefaultProfile writes the file only when it is missing, so an existing
                // default export is kept across runs.
                ExportDefaultProfile(DefaultProfile.ProfileId);
            }
        }

        /// <summary>
        /// Set by LoadProfiles from the profile store. It stays null when the store has no default
        /// profile, and then the default export is skipped.
        /// </summary>
        public XtuTuningProfile DefaultProfile { get; private set; }

        #region Private Members

        /// <summary>
        /// Read only by SaveActiveValuesAsProfile. SaveNewProfile asks the service directly instead
        /// of using this field.
        /// </summary>
        private bool engineeringSample = true;
        /// <summary>
        /// ImportProfile sets this to true just before SaveNewProfile, which ORs it into
        /// PreventExport and then resets it to false, so only the profile being imported is
        /// affected.
        /// </summary>
        private bool importingProfile = false;   // flow control flag, set to TRUE to allow profile export if restrictions found
        /// <summary>
        /// powerPlan and powerSource are recomputed on every SaveActiveValuesAsProfile call from
        /// the benchmark data and then passed into CreateOrUpdateProfile.
        /// </summary>
        private bool powerPlan = false;
        private bool powerSource = false;

        private IProfilesModel profilesModel;
        private IFilePicker filePicker;
        private IClientLibrary clientLibrary;
        private IProfileLibrary profileLibrary;
        private IServiceInfoLibrary serviceInfo;
        private IManualTuningManager tuningManager;
        private IStateManager stateManager;
        /// <summary>
        /// Resolved lazily from the IoC container the first time DiscardChanges or
        /// SaveActiveValuesAsProfile needs it.
        /// </summary>
        private IBenchmarking benchView;
        private IInputManager inputManager;
        private IMessageBox messageBox;
        private IOperationNotifier _operationNotifier;

        #endregion

        public string UserId { get; set; }

        public string PickFile()
        {
            // Returns whatever path the file picker gives back. An empty start name is passed, so
            // no file name is suggested.
            return filePicker.PickFile(string.Empty, FilePickerType.PickSave);
        }

        /// <summary>
        /// Attempts to import the profile and propose it.
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns>Import success flag</returns>
        /// <remarks>Summary display is handled first leveraging an existing dialog class.</remarks>
        public bool ImportAndProposeProfile(string filepath)
        {
            // Filled by ImportProfile only when the user accepts the summary dialog. Otherwise it
            // stays empty.
            string profileId;
            bool success = false;

            // A null or empty path returns false at once, with no message and no telemetry event.
            if (!string.IsNullOrEmpty(filepath))
            {
                // check for valid filename. if extra '.' used, import will fail on matching file types, show our
                // own error here so it's more clear where the issue is, since this is all of sudden a huge change
                if (!IsValidFilename(filepath)) return false;

                // Clear any tuning in progress before proposing an imported profile
                DiscardChanges();

                // ImportProfile already proposes the profile and shows the summary dialog, so the
                // state returned here is the final outcome.
                ImportState importState = ImportProfile(filepath, out profileId);

                OnSelectedIndexChanged?.Invoke(string.Empty);

                switch (importState)
                {
                    case ImportState.Imported:
                        OnProfileImported?.Invoke();
                        success = true;
                        break;
                    case ImportState.DifferentArch:
                        DisplayMessageBox("Import Profile Error", "This profile does not match your current processor. It cannot be imported.", string.Empty);
                        break;
                    case ImportState.InvalidFileFormat:
                        DisplayMessageBox("Import Profile Error", "Cannot import file. Profile file is invalid.", string.Empty);
                        break;
                    case ImportState.UnlockFailed:
                        DisplayMessageBox("Import Profile Error", "Overclocking Lock could not be unlocked. Manually unlock this control in Intel® XTU and try again.", "ImportProfiles");
                        break;
                    case ImportState.EistEnableFailed:
                        DisplayMessageBox("Import Profile Error", "Enhanced Intel® SpeedStep Technology could not be enabled. Manually enable this control in Intel® XTU and try again.", "ImportProfiles");
                        break;
                    case ImportState.TurboEnableFailed:
                        DisplayMessageBox("Import Profile Error", "Intel® Turbo Boost Technology could not be enabled. Manually enable this control in Intel® XTU and try again.", "ImportProfiles");
                        break;
                    // The library proposed the profile before the dialog was dismissed, so the
                    // pending tuning is discarded again to undo that proposal.
                    case ImportState.Canceled:
                        DiscardChanges();
                        break;
                    case ImportState.NotSupported:
                        DisplayMessageBox("Import Profile Error", "This system does not support importing profiles because certain controls required to permit overclocking are inaccessible.", "ImportProfiles");
                        break;
                    case ImportState.DecryptionError:
                        DisplayMessageBox("Import Profile Error", "Cannot import file. Could not decrypt profile file as it might be corrupted.", string.Empty);
                        break;
                    case ImportState.InvalidStreamFormat:
                        DisplayMessageBox("Import Profile Error", "Cannot import file. File did not meet expected format, and might be corrupted.", string.Empty);
                        break;
                    case ImportState.InvalidFileType:
                        DisplayMessageBox("Import Profile Error", "Cannot import file. Invalid file type selected, should be of '.xtu' type.", string.Empty);
                        break;
                    case ImportState.ReservedProfileNameError:
                        DisplayMessageBox("Import Profile Error", "Cannot import file. The file uses a reserved profile name.", string.Empty);
                        break;
                    // Every state not listed above, including any added to ImportState later, gets
                    // the "name already exists" message.
                    default:
                        DisplayMessageBox("Import Profile Error", "This profile name already exist. It cannot be imported.", "ImportProfiles");
                        break;
                }

                // Telemetry collection
                ITelemetryManager tele = IoC.Resolve<ITelemetryManager>();
                List<KeyValuePair<string, string>> telData = new List<KeyValuePair<string, string>>();
                // The enum name of the import state is recorded for each attempt with a non-empty
                // path, including failures and cancels.
                telData.Add(new KeyValuePair<string, string>("ProfileImportResult", importState.ToString()));
                tele.RecordEvent("ProfileImport", 1, telData);
            }

            return success;
        }

        public void ExportProfile(string id)
        {
            // CheckExportAllowed shows its own message when the profile is missing or marked
            // PreventExport, so this method simply returns.
            if (!CheckExportAllowed(id, CommunityMode.Export)) return;

            // Profile ids are matched without regard to case here and in every other lookup in
            // this class.
            XtuTuningProfile profile = profilesModel.GetProfiles().FirstOrDefault(p => p.ProfileId.Equals(id, StringComparison.InvariantCultureIgnoreCase));
            ITelemetryManager tele = IoC.Resolve<ITelemetryManager>();
            List<KeyValuePair<string, string>> telData = new List<KeyValuePair<string, string>>();

            if (profile != null)
            {
                string filepath = filePicker.PickFile(profile.ProfileName, FilePickerType.PickLoad);

                // An empty path from the picker ends the export without a message and without a
                // telemetry event.
                if (filepath != string.Empty)
                {
                    // The library exports by profile name, not by id. A failed state is recorded
                    // in telemetry by its enum name.
                    ExportState state = profileLibrary.ExportProfile(profile.ProfileName, filepath);
                    if (state != ExportState.Succeeded)
                    {
                        DisplayMessageBox("Export Profile Error", "An error occurred while trying to export the profile to file: " + filepath, string.Empty);
                        telData.Add(new KeyValuePair<string, string>("ProfileExportResult", state.ToString()));
                    }
                    else
                    {
                        telData.Add(new KeyValuePair<string, string>("ProfileExportResult", "Success"));
                    }

                    tele.RecordEvent("ProfileExport", 1, telData);
                }                
            }
            else
            {
                DisplayMessageBox("Export Profile Error", "An error occurred while retrieving the profile for export.", string.Empty);
            }
        }

        // Restores tuning and benchmark data to pre-tuning state
        public void DiscardChanges()
        {
            // Order matters: the tuning manager resets pending values first, then the benchmark
            // view restores its saved benchmark data.
            tuningManager.DiscardChanges();

            if (benchView == null)
            {
                benchView = IoC.Resolve<IBenchmarking>();
            }

            benchView.RestoreBenchData();
        }

        public string SaveActiveValuesAsProfile(string profileName)
        {
            // The active profile is rebuilt into a new change list so that the list returned by
            // the tuning manager is left as it was.
            XtuTuningChangeList proposedValues = tuningManager.GetActiveProfile();
            XtuTuningChangeList newProposedValues = new XtuTuningChangeList();
            // Items without offset controls go in first, followed by the scaled offset items, so
            // offset controls end up at the end of the saved list.
            newProposedValues.RebootRequired = proposedValues.RebootRequired;

            // add changes that don't come from the offset slider
            newProposedValues.ProposedValues.AddRange(proposedValues.ProposedValues.Where(x => !VoltageOffsetControls.Contains(x.ControlId)));

            // add the missing 1000 by not using Display value from the active value
            newProposedValues.ProposedValues.AddRange(proposedValues.ProposedValues.Where(x => VoltageOffsetControls.Contains(x.ControlId)).Select(x => new TuningItem(x.ControlId
              , new TuningValue() { Display = x.ProposedValue.Display, Value = x.ProposedValue.Value < Constants.TuningControlDisabledValue ? x.ProposedValue.Value * 1000 : x.ProposedValue.Value }, x.IsEnabled, x.IsRebootRequired)));

            //no need to capture/create profiles for these controls.
            newProposedValues.ProposedValues.RemoveAll((x) =>             
             BravaRex.Common.ControlIdHelper.IsXmpControl(Convert.ToUInt32(x.ControlId)) ||
               BravaRex.Common.ControlIdHelper.IsMemoryPointFrequencyControl(x.ControlId));

            proposedValues= newProposedValues;

            if (benchView == null)
            {
                benchView = IoC.Resolve<IBenchmarking>();
            }

            // This default-benchmark version is overwritten just below by the version of the
            // benchmark that produced the stored data.
            string profileVersion = BenchmarkLibrary.getBenchmarkVersionString(BenchmarkLibrary._defaultBenchmark);
            string profileScore = NOSCORE, profilePcoreFrequency = NOSCORE, profileEcoreFrequency = NOSCORE, profileTemperature = NOSCORE;

            bool dcSource, dcPlan, acSource, acPlan;
            dcSource = dcPlan = acSource = acPlan = false;

            // GetBenchData sets only the DC source and plan flags. acSource and acPlan stay false,
            // so powerSource and powerPlan follow the DC flags alone.
            var benchData = benchView.GetBenchData(out dcSource, out dcPlan);
            profileVersion = BenchmarkLibrary.getBenchmarkVersionString(benchData.BenchmarkId);
            // A zero score means no benchmark result, so all four metrics keep NOSCORE. With a
            // score present, each metric that is zero or negative still shows NOSCORE on its own.
            if (!benchData.BenchmarkScore.Equals(decimal.Zero))
            {
                profileScore = benchData.BenchmarkScore.ToString();
                profilePcoreFrequency = (benchData.MaxPcoreFrequency > 0) ? (benchData.MaxPcoreFrequency.ToString(CultureInfo.InvariantCulture)) : NOSCORE;
                profileEcoreFrequency = (benchData.MaxEcoreFrequency > 0) ? (benchData.MaxEcoreFrequency.ToString(CultureInfo.InvariantCulture)) : NOSCORE;
                profileTemperature = (benchData.HighestCpuTemperature > 0) ? (benchData.HighestCpuTemperature.ToString(CultureInfo.InvariantCulture)) : NOSCORE;
            }

            if (dcSource || acSource)
            {
                powerSource = true;
            }
            else
            {
                powerSource = false;
            }

            if (dcPlan || acPlan)
            {
                powerPlan = true;
            }
            else
            {
                powerPlan = false;
            }

            // Saved profiles are always user-visible. Export is blocked when the CPU family check
            // fails, and the overclocking restriction comes from the live lock, EIST and turbo
            // checks.
            return CreateOrUpdateProfile(profileName, profileVersion, profileScore, profilePcoreFrequency, profileEcoreFrequency, profileTemperature, proposedValues, true, !CheckCompatibility(), !CheckMinimumRequirements(), engineeringSample, powerSource, powerPlan);
        }

        /// <summary>
        /// Used for imported profiles. The restriction flags are recomputed from the current
        /// system, so flags stored in the imported file are ignored.
        /// </summary>
        public string SaveNewProfile(string profileName, XtuTuningProfile profile)
        {
            profile.PreventExport = importingProfile || !CheckCompatibility();
            profile.OverclockingRestricted = !CheckMinimumRequirements();
            // This gives true only for an exact "True" string, which is stricter than the
            // engineeringSample field set in the constructor.
            profile.EngineeringSample = serviceInfo.ServiceInfo.IsEngineeringSample().Equals(bool.TrueString);
            // Reset here so that later saves from other paths are not marked as imports.
            importingProfile = false;

            return CreateOrUpdateProfile(profileName, profile.BenchmarkVersion, profile.BenchmarkScore, profile.MaxPcoreFrequency, profile.MaxEcoreFrequency, profile.HighestCPUTemperature, profile.TuningProfile, profile.IsUserVisible, profile.PreventExport, profile.OverclockingRestricted, profile.EngineeringSample, profile.PowerSourceChange, profile.PowerPlanChange);
        }

        /// <summary>
        /// containsInvalidItems is always set to false here. An unknown id is only logged, and the
        /// operation notifier is not started.
        /// </summary>
        public void ProposeProfile(string profileId, out bool containsInvalidItems)
        {
            containsInvalidItems = false;

            var profiles = profilesModel.GetProfiles();

            XtuTuningProfile profile = profiles.FirstOrDefault(p => p.ProfileId.Equals(profileId, StringComparison.InvariantCultureIgnoreCase));
            if (profile != null)
            {
                bool success = false;
                // The finally block makes sure every StartOperation is paired with
                // FinishOperation, even when proposing throws. success stays false in that case.
                _operationNotifier.StartOperation(TuningOperation.Propose, profile.ProfileName);

                try
                {
                    success = ProposeProfile(profile);
                }
                finally
                {
                    _operationNotifier.FinishOperation(success);
                }
            }
            else
            {
                PerfTuneCommon.Logging.LogError("Invalid profile id passed to ProposeProfile: " + profileId);
            }
        }

        /// <summary>
        /// Returns true both when changes were proposed and when the profile already matches the
        /// active values. It returns false only when the tuning manager rejects the change list.
        /// </summary>
        private bool ProposeProfile(XtuTuningProfile profile)
        {
            // Both lists are snapshots taken before any discard below, and the later comparisons
            // use these snapshots.
            XtuTuningChangeList activeValues = tuningManager.GetActiveProfile();
            XtuTuningChangeList proposedValues = tuningManager.GetProposedProfile();
            bool valueChanged = false;

            // Checks every pair of items that share a control id. As soon as one pending value
            // differs from its active value, the pending tuning is discarded once, so the profile
            // is applied on top of the active values.
            for (int i = 0; i < activeValues.ProposedValues.Count; ++i)
            {
                for (int j = 0; j < proposedValues.ProposedValues.Count; ++j)
                {
                    if (proposedValues.ProposedValues[j].ControlId == activeValues.ProposedValues[i].ControlId)
                    {
                        if (!proposedValues.ProposedValues[j].ProposedValue.Value.Equals(activeValues.ProposedValues[i].ProposedValue.Value))
                        {
                            valueChanged = true;
                            break;
                        }
                    }
                }

                if (valueChanged == true)
                {
                    DiscardChanges();
                    break;
                }
            }
            // Changes the profile in place: controls that are not at their default value but are
            // missing from the profile are added with their default values. Applying the profile
            // therefore resets them.
            profileLibrary.AddControlsThatAreNotAtDefaultValueToThisProfileAtTheirDefaultValue(profile);

            // Removes dynamic controls from the profile's list. The active list is passed in, but
            // ConvertIds does not use it.
            XtuTuningChangeList profileChanges = ConvertIds(activeValues, profile);

            // Only controls present in both lists are compared. If the profile changes nothing in
            // the active values, the method returns true without proposing anything.
            if (!ContainsChanges(activeValues, profileChanges))
            {
                // A difference from the earlier pending snapshot only gets a log line, because the
                // discard above has already reset those pending values.
                if (ContainsChanges(proposedValues, profileChanges))
                {
                    Logging.LogImportant("The profile proposed matches active values.");
                }
                else
                {
                    // display message box in UI that nothing has changed
                    DisplayMessageBox("Profile Already Active", "There were no value changes in this profile to propose.", string.Empty);
                }
                return true;
            }

            // Real-time memory controls are removed only after the change check, so a profile that
            // differs only in those controls still reaches the tuning manager, without them.
            profileChanges.ProposedValues.RemoveAll((p) => BravaRex.Common.ControlIdHelper.RealTimeMemoryControlsList.Contains(Convert.ToUInt32(p.ControlId)));

            TuningResult validation = tuningManager.ProposeProfile(profileChanges);
            // TuningResult converts to bool for success. NoChangesFromProposal is reported to the
            // user, while other codes are left to the error reporter.
            if (!(bool)validation)
            {
                if (validation.GeneralCode == TuningErrorCode.NoChangesFromProposal)
                {
                    DisplayMessageBox("Profile Already Active", "There were no value changes in this profile to propose.", string.Empty);
                }
                else
                {
                    Logging.LogWarning("Tuning error [" + validation.GeneralCode + "] caught that should be handled by IErrorReporter.");
                }
                return false;
            }

            return true;
        }

        public void UpdateProfileOrder(string profileId, int order)
        {
            var profiles = profilesModel.GetProfiles();
                       
            XtuTuningProfile profile = profiles.FirstOrDefault(p => p.ProfileId.Equals(profileId, StringComparison.InvariantCultureIgnoreCase));
            if (profile != null)
            {
                // Updated in memory, and the order is also saved in the state manager under a
                // per-profile key. An unknown id does nothing and raises no event.
                profile.DisplayOrder = order;
                stateManager.UpdateState(GetStateKey(profile.ProfileId), order.ToString(CultureInfo.InvariantCulture));
                OnProfilesChanged?.Invoke();
            }
        }

        /// <summary>
        /// Updates profile name in the database
        /// </summary>
        /// <param name="originalProfileId">Original profile id</param>
        /// <param name="newName">New profile name</param>
        public void UpdateProfileName(string originalProfileId, string newName)
        {
            var profiles = profilesModel.GetProfiles();

            XtuTuningProfile profile = profiles.FirstOrDefault(p => p.ProfileId.Equals(originalProfileId, StringComparison.InvariantCultureIgnoreCase));
            if (profile != null)
            {
                var oldName = profile.ProfileName;

                // Read-only profiles keep their stored name, but the rename event below still
                // fires with the requested name.
                if (!profile.IsReadOnly)
                {
                    profilesModel.RenameProfile(originalProfileId, newName);
                }

                // delegate call to notify the app to rename the corresponding profile in the Midnight Canyon itself
                if (oldName != null)
                {
                    OnProfileRenamed?.Invoke(oldName, newName);
                }
            }

            // Raised even when no profile matches the id.
            OnProfilesChanged?.Invoke();
        }

        public void UpdateAppProfilesOnDelete(List<ProcessProfilePair> AppProfilesToUpdate)
        {
            // Stops at the first pair that fails and shows one message. Pairs after it are not
            // tried.
            foreach (ProcessProfilePair pair in AppProfilesToUpdate)
            {
                bool result = midnightCanyonMgr.RemoveProcessProfile(pair.ProcessName);
                if (!result)
                {
                    StringBuilder appProfilesFailedDueTo = new StringBuilder("Deleting the App-Profile Pair failed.");

                    // Adds a second sentence to the message when the manager reports that all
                    // existing pairs were removed.
                    if(midnightCanyonMgr.HavePairsBeenRemoved())
                    {
                        appProfilesFailedDueTo.Append(" Invalid File Format. All existing App-Profile Pairs have been removed.");
                    }

                    inputManager.MessageBoxOk(messageBox, string.Empty, appProfilesFailedDueTo.ToString(), "OK");
                    break;
                }
            }
        }

        public void DeleteProfile(string profileId)
        {
            var profiles = profilesModel.GetProfiles();
            XtuTuningProfile profile = profiles.FirstOrDefault(p => p.ProfileId.Equals(profileId, StringComparison.InvariantCultureIgnoreCase));

            // The order key is deleted before the profile, so no saved display order remains for
            // the deleted id.
            stateManager.DeleteState(GetStateKey(profile.ProfileId));
            profilesModel.DeleteProfile(profileId);
            OnProfilesChanged?.Invoke();

            ITelemetryManager tele = IoC.Resolve<ITelemetryManager>();
            tele.RecordEvent("ProfileDelete", 1);
        }

        public List<XtuTuningProfile> GetProfiles()
        {
            return profilesModel.GetProfiles();
        }

        /// <summary>
        /// Runs the CPU family check before the lock, EIST and turbo check. Only the first check
        /// that fails shows a message.
        /// </summary>
        public bool CheckMinRequirementsAndCompatibility(CommunityMode mode)
        {
            // check for required hardware
            if (!CheckCompatibility())
            {
                string message = "Your processor must be a 2nd Generation Intel® Core™ Processor or newer in order to ";
                // Only CompareOnline and Import get an ending for the sentence. Other modes show
                // the base text as it is.
                switch (mode)
                {
                    case CommunityMode.CompareOnline:
                        message += "Compare Online.";
                        break;
                    case CommunityMode.Import:
                        message += "Import profiles.";
                        break;
                }

                DisplayMessageBox("Incompatible Processor", message, string.Empty);
                return false;
            }

            // check for minimum tuning requirements
            if (!CheckMinimumRequirements())
            {
                string message = " successfully, Overclocking Lock must be unlocked, and Enhanced Intel® SpeedStep Technology and Intel® Turbo Boost Technology must both be enabled. If you cannot adjust these values in Intel® XTU, you may be able to adjust them in BIOS.";
                string caption = " Error";

                // Modes other than CompareOnline and Import get the message text and the caption "
                // Error" unchanged.
                switch (mode)
                {
                    case CommunityMode.CompareOnline: // User can view published profiles even if they are not eligible for overclocking
                        return true;
                    case CommunityMode.Import:
                        caption = "Import Profile" + caption;
                        message = "To import profiles" + message;
                        break;
                }

                DisplayMessageBox(caption, message, string.Empty);
                return false;
            }

            return true;
        }

        public bool CheckExportAllowed(string id, CommunityMode mode)
        {
            // A missing profile counts as not allowed and shows a generic error.
            XtuTuningProfile profile = profilesModel.GetProfiles().FirstOrDefault(p => p.ProfileId.Equals(id, StringComparison.InvariantCultureIgnoreCase));

            if (profile == null)
            {
                DisplayMessageBox("Profile Error", "An unexpected profile error occurred.", string.Empty);
                return false;
            }

            // PreventExport is set for imported profiles, for profiles saved on incompatible CPUs,
            // and for profiles whose score is "N/A".
            if (profile.PreventExport)
            {
                string message = "This profile is not eligible for ";
                string caption = " Profile Error";
                string helpTopic = string.Empty;

                switch (mode)
                {
                    case CommunityMode.Upload:
                        message += "upload.";
                        caption = "Upload" + caption;
                        helpTopic = "UploadProfiles";
                        break;
                    case CommunityMode.Export:
                        message += "export.";
                        caption = "Export" + caption;
                        helpTopic = "ExportProfiles";
                        break;
                }

                inputManager.MessageBoxOkWithHelp(messageBox, caption, message, "OK", helpTopic);
                return false;
            }

            return true;
        }

        public bool IsReservedProfile(string name)
        {
            return profileLibrary.IsReservedProfile(name);
        }

        /// <summary>
        /// Called from the constructor with DefaultProfile's id. It writes the default profile to
        /// the library's default path only when no file exists there.
        /// </summary>
        public void ExportDefaultProfile(string id)
        {
            XtuTuningProfile profile = profilesModel.GetProfiles().FirstOrDefault(p => p.ProfileId.Equals(id, StringComparison.InvariantCultureIgnoreCase));

            if (profile != null)
            {
                string filepath = ProfileLibrary.GetDefaultProfilePath();

                // A symbolic or hard link at the target path is removed first. The File.Exists
                // check after it then finds no file, and a new one is written.
                var securityCheck = new SecurityCheck();
                securityCheck.RemoveFileIfSymOrHardLink(filepath);

                if (!System.IO.File.Exists(filepath))
                {
                    if (filepath != string.Empty)
                    {
                        ExportState state = profileLibrary.ExportDefaultProfile(profile.ProfileName, filepath);
                        if (state != ExportState.Succeeded)
                        {
                            Log.LogError("An error occurred while trying to export the Default profile.");
                        }
                    }
                }
            }
        }

        #region Private Methods

        /// <summary>
        /// Makes a cross join of the two lists and keeps pairs that share a control id but have
        /// different values. Ids found in only one list never count, so two empty lists, or lists
        /// with no shared ids, give false. For example, active {A=1, B=2} against profile {B=3}
        /// gives true, because B differs.
        /// </summary>
        private static bool ContainsChanges(XtuTuningChangeList active, XtuTuningChangeList curProfile)
        {
            var matches = active.ProposedValues.SelectMany(a => curProfile.ProposedValues, (a, c) => new { a, c })
                .Where(a => a.a.ControlId == a.c.ControlId)
                .Where(a => !a.a.ProposedValue.Value.Equals(a.c.ProposedValue.Value))
                .Select(a => a.a);

            if (matches.Count() > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The same key is written by UpdateProfileOrder and deleted by DeleteProfile, so it must
        /// stay the same for both.
        /// </summary>
        private static string GetStateKey(string profileId)
        {
            return StringHelpers.FormatLog("PROFILE_MANAGER_ORDER:{0}", profileId);
        }

        /// <summary>
        /// Builds the change list of the profile without its dynamic controls
        /// </summary>
        private XtuTuningChangeList ConvertIds(XtuTuningChangeList active, XtuTuningProfile curProfile)
        {
            XtuTuningChangeList requestedProfileChanges = new XtuTuningChangeList();
            requestedProfileChanges.RebootRequired = curProfile.TuningProfile.RebootRequired;

            // Just filter out dynamic controls outside the range
            var tuningItemsReduced = curProfile.TuningProfile.ProposedValues.Where(v => ((Convert.ToUInt32(v.ControlId) & 0x0F000000) == 0));
            foreach (var item in tuningItemsReduced)
            {
                requestedProfileChanges.ProposedValues.Add(item);
            }
            return requestedProfileChanges;
        }

        /// <summary>
        /// Only the exact units string "mV" triggers the change. For example, 300 becomes 0.3,
        /// while any other units, or none, leave the value unchanged.
        /// </summary>
        private decimal AdjustForMillivolts(decimal value, string units)
        {
            if (!string.IsNullOrEmpty(units) && units == "mV")
                return value / 1000L;
            return value;
        }

        /// <summary>
        /// The value is compared with the largest value in PossibleValues. Max and Min throw on an
        /// empty sequence, so each control checked must list at least one possible value.
        /// </summary>
        private bool IsValueAboveMaxAllowedValueWithMatchingUnits(decimal value, TuningControl control)
        {
            decimal adjustedValue = AdjustForMillivolts(value, control.Units);
            return adjustedValue > control.PossibleValues.Max(v => v.Value);
        }

        private bool IsValueBelowMinAllowedValueWithMatchingUnits(decimal value, TuningControl control)
        {
            decimal adjustedValue = AdjustForMillivolts(value, control.Units);
            return adjustedValue < control.PossibleValues.Min(v => v.Value);
        }

        /// <summary>
        /// Returns true when the value, after the millivolt adjustment, falls outside the control's
        /// possible values on either side.
        /// </summary>
        private bool IsValueOutOfRangeWithMatchingUnits(decimal value, TuningControl control)
        {
            return IsValueAboveMaxAllowedValueWithMatchingUnits(value, control) ||
                   IsValueBelowMinAllowedValueWithMatchingUnits(value, control);
        }

        // Required to ensure valid values for all controls given new min/max for external clock control
        private void UpdateProfileWithImportResolutionAdjustments(XtuTuningProfile importedProfile)
        {
            var tuningChangesWithAdjustments = new XtuTuningChangeList();
            var importResolutionItems = profileLibrary.GetImportedControlList().ModifiedImportResolutionItems;
            foreach (var importedProposal in importedProfile.TuningProfile.ProposedValues)
            {
                var resolutionItem = importResolutionItems.FirstOrDefault(x => x.Control.Id == importedProposal.ControlId);
                if (resolutionItem != null && IsValueOutOfRangeWithMatchingUnits(importedProposal.ProposedValue.Value, resolutionItem.Control))
                {
                    // A replaced item takes the enabled and reboot flags from the resolution
                    // control, not from the imported item.
                    tuningChangesWithAdjustments.ProposedValues.Add(
                        new TuningItem(
                            resolutionItem.Control.Id,
                            resolutionItem.ProposedValue,
                            resolutionItem.Control.IsEnabled,
                            resolutionItem.Control.IsRebootRequired));
                }

                else
                {
                    tuningChangesWithAdjustments.ProposedValues.Add(
                    new TuningItem(
                        importedProposal.ControlId,
                        importedProposal.ProposedValue,
                        importedProposal.IsEnabled,
                        importedProposal.IsRebootRequired));
                }
            }

            tuningChangesWithAdjustments.RebootRequired = importedProfile.TuningProfile.RebootRequired;
            // Replaces the profile's whole change list. The RebootRequired flag is copied over
            // from the old list first, so it is kept.
            importedProfile.TuningProfile = tuningChangesWithAdjustments;
        }

        private ImportState ImportProfile(string filepath, out string profileId)
        {
            profileId = string.Empty;
            var importResult = ImportState.Canceled;
            var file = string.Empty;
            var profileName = string.Empty;

            file = filepath;
            // This name is only a starting value. The library's out parameter replaces it with the
            // name the profile was stored under.
            profileName = Path.GetFileNameWithoutExtension(file);

            if (file != string.Empty)
            {
                importResult = profileLibrary.ImportProfile(file, out profileName);
                if (importResult == ImportState.Imported)
                {
                    var profile = profileLibrary.GetProfile(profileName);
                    if (profile != null)
                    {
                        // The library proposes the imported profile before the dialog opens. If
                        // the user cancels, the caller has to discard that proposal.
                        profileLibrary.ProposeProfile(profileName);

                        // Required to ensure min/max values are respected with new value resolution dialog
                        UpdateProfileWithImportResolutionAdjustments(profile);

                        var window = new PerfTune.Views.Profiles.ImportSummaryWindow();
                        window.Owner = Application.Current.MainWindow;

                        // ShowDialog returns a nullable bool, so a closed or dismissed window
                        // counts the same as Cancel.
                        if (window.ShowDialog() == true)
                        {
                            importingProfile = true;
                            profileId = SaveNewProfile(profileName, profile);
                        }
                        else
                        {
                            // Cancelling removes the profile the library just imported, so nothing
                            // from the file stays in the library.
                            profileLibrary.RemoveProfile(profileName);
                            importResult = ImportState.Canceled;
                        }
                    }
                    else
                    {
                        // The import reported success, but the profile could not be read back by
                        // its name.
                        importResult = ImportState.InvalidFileFormat;
                    }
                }
            }
            else
            {
                importResult = ImportState.Canceled;
            }

            return importResult;
        }

        /// <summary>
        /// Changes the passed change list in place. Items whose control the tuning manager does not
        /// list, or that are banned, are dropped before either the update path or the create path.
        /// </summary>
        private string CreateOrUpdateProfile(string profileName, string profileVersion, string profileScore, string profilePcoreFrequency, string profileEcoreFrequency, string profileTemperature,
            XtuTuningChangeList profile, bool visible, bool preventExport, bool overclockingRestricted, bool engSample, bool pSrc, bool pPlan)
        {
            ITelemetryManager tele = IoC.Resolve<ITelemetryManager>();
            List<XtuTuningProfile> profiles = profilesModel.GetProfiles();
            List<TuningControl> controls = tuningManager.GetControls();

            // Do not allow PreTune-only controls into a profile.
            // Likewise, remove memory controls from the profile if it's an XMP profile 
            // since it's not a real, fully-supported memory profile             
            List<TuningItem> validChanges = new List<TuningItem>();
            foreach (var item in profile.ProposedValues)
            {
                TuningControl control = controls.FirstOrDefault(tc => tc.Id == item.ControlId);
                if (control != null && !ControlIdsBannedFromProfiles.Contains(control.Id))
                {
                    validChanges.Add(item);
                }
            }
            profile.ProposedValues = validChanges;

            try
            {
                // Names are matched by comparing their invariant upper-case forms, so "gaming"
                // updates an existing "Gaming" and the stored name takes the new spelling.
                XtuTuningProfile existingProfile = profiles.FirstOrDefault(p => p.ProfileName.ToUpper(CultureInfo.InvariantCulture) == profileName.ToUpper(CultureInfo.InvariantCulture));
                if (existingProfile != null)
                {
                    // update the profile
                    existingProfile.ProfileName = profileName;
                    existingProfile.TuningProfile = profile;
                    existingProfile.IsUserVisible = visible;

                    // When the platform detector flag is off, an update changes only the name, the
                    // tuning values and visibility. Benchmark data, hardware and restriction flags
                    // keep their old values.
                    if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                    {
                        existingProfile.BenchmarkVersion = profileVersion;
                        existingProfile.BenchmarkScore = profileScore;
                        existingProfile.MaxPcoreFrequency = profilePcoreFrequency;
                        existingProfile.MaxEcoreFrequency = profileEcoreFrequency;
                        existingProfile.HighestCPUTemperature = profileTemperature;
                        existingProfile.Hardware.Clear();
                        existingProfile.Hardware.AddRange(clientLibrary.GetHardware());
                        existingProfile.PreventExport = preventExport;
                        existingProfile.OverclockingRestricted = overclockingRestricted;
                        existingProfile.EngineeringSample = engSample;
                        existingProfile.PowerSourceChange = pSrc;
                        existingProfile.PowerPlanChange = pPlan;
                        existingProfile.ModifiedDate = DateTime.Now;
                    }

                    profilesModel.UpdateProfile(existingProfile);

                    OnProfilesChanged?.Invoke();

                    tele.RecordEvent("ProfileUpdateSaved", 1);

                    return existingProfile.ProfileId;
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e + "Multiple profiles exist with the same name");
            }

            XtuTuningProfile newProfile;

            // Without the platform flag, a new profile gets only its name, dates, visibility and
            // benchmark version. Score, hardware and restriction fields are left unset.
            if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
            {
                newProfile = new XtuTuningProfile
                {
                    ProfileName = profileName,
                    ModifiedDate = DateTime.Now,
                    CreationDate = DateTime.Now,
                    IsUserVisible = visible,
                    BenchmarkVersion = profileVersion,
                    BenchmarkScore = profileScore,
                    MaxPcoreFrequency = profilePcoreFrequency,
                    MaxEcoreFrequency = profileEcoreFrequency,
                    HighestCPUTemperature = profileTemperature,
                    PreventExport = preventExport,
                    OverclockingRestricted = overclockingRestricted,
                    EngineeringSample = engSample,
                    PowerSourceChange = pSrc,
                    PowerPlanChange = pPlan
                };
                newProfile.Hardware.AddRange(clientLibrary.GetHardware());
            }
            else
            {
                newProfile = new XtuTuningProfile
                {
                    ProfileName = profileName,
                    ModifiedDate = DateTime.Now,
                    CreationDate = DateTime.Now,
                    IsUserVisible = visible,
                    BenchmarkVersion = profileVersion
                };
            }

            newProfile.TuningProfile = profile;

            string profileID;
            // The id from the out parameter is assigned to the profile even when creation fails,
            // and that id is returned to the caller.
            if (!profilesModel.CreateProfile(newProfile, out profileID))
            {
                PerfTuneCommon.Logging.LogError("Error occurred creating profile");
            }
            newProfile.ProfileId = profileID;
            // Set after the store has created the profile, from the live lock, EIST and turbo
            // checks. It replaces the overclockingRestricted argument used above.
            newProfile.OverclockingRestricted = !CheckMinimumRequirements();

            OnProfilesChanged?.Invoke();

            tele.RecordEvent("ProfileSave", 1);

            return newProfile.ProfileId;
        }

        private void LoadProfiles()
        {
            DefaultProfile = profilesModel.GetDefaultProfile();
            List<XtuTuningProfile> profiles = profilesModel.GetProfiles();
            HashSet<string> duplicateProfiles = new HashSet<string>();

            // bad data in db can lead to duplicate profiles, which can make some features unreliable (such as exporting from a blank profile name from a gesture)
            foreach (var curItem in profiles)
            {
                var duplicateCount = profiles.Count(p => p.ProfileName == curItem.ProfileName);
                if (duplicateCount > 1)
                {
                    duplicateProfiles.Add(curItem.ProfileId);
                    Logging.LogError("Duplicate named profiles found");
                }
            }

            // remove duplicate profiles
            duplicateProfiles.ForEach(p =>
                {
                    Logging.LogError("Deleting duplicate profile: " + p);
                    profilesModel.DeleteProfile(p);
                }
            );

            // The list is read again only when something was deleted, so the loop below works on
            // the remaining profiles.
            if (duplicateProfiles.Count > 0)
            {
                profiles = profilesModel.GetProfiles();
            }

            foreach (var profile in profiles)
            {
                // These changes are made only to the in-memory profiles. Nothing is written back
                // to the store here.
                if (profile.BenchmarkScore == string.Empty && IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                {
                    profile.BenchmarkScore = "N/A";
                }

                // A score of "N/A", whether stored or set just above, blocks export for that
                // profile.
                if (profile.BenchmarkScore == "N/A")
                {
                    profile.PreventExport = true;
                }
            }
        }

        private bool CheckCompatibility()
        {
            string family = serviceInfo.Processor.ProcessorFamily();
            if (!string.IsNullOrEmpty(family))
            {
                // Parsing ignores case. Enum values are compared by their underlying numbers, so
                // any family that comes after Clarkdale counts as compatible. A null or empty
                // family string counts as incompatible.
                ProcessorFamily processorFamily = (ProcessorFamily)Enum.Parse(typeof(ProcessorFamily), family, true);

                // This return statement determines what families of CPUs are compatible. Currently, all 2nd Gen and later are compatible.
                if (processorFamily > ProcessorFamily.Clarkdale)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All three checks must pass: unlocked, EIST enabled and turbo enabled. The first one that
        /// fails returns false.
        /// </summary>
        private bool CheckMinimumRequirements()
        {
            if (!serviceInfo.Processor.IsSystemUnlocked())
            {
                return false;
            }

            if (!serviceInfo.Processor.IsEistIsEnabled())
            {
                return false;
            }

            if (!serviceInfo.Processor.IsTurboEnabled())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty or null help topic shows a plain OK box. Otherwise the box gets a help button
        /// for that topic.
        /// </summary>
        private void DisplayMessageBox(string caption, string message, string helptopic)
        {
            if (string.IsNullOrEmpty(helptopic))
            {
                inputManager.MessageBoxOk(messageBox, caption, message, "OK");
            }
            else
            {
                inputManager.MessageBoxOkWithHelp(messageBox, caption, message, "OK", helptopic);
            }
        }
        private bool IsValidFilename(string filepath)
        {
            // Only the last extension is removed, so "a.b.xtu" gives "a.b" and passes, while
            // ".xtu" gives an empty name and is rejected.
            var profileName = Path.GetFileNameWithoutExtension(filepath);

            if (profileName == String.Empty)
            {
                DisplayMessageBox("Invalid Profile Name", "Profile name must consist of more than just the file extension. Please rename the profile and try importing again.", string.Empty);
                return false;
            }

            char[] illegalChars = Path.GetInvalidFileNameChars();
            // Characters are checked in the order GetInvalidFileNameChars returns them, and only
            // the first illegal character found is reported.
            foreach (char c in illegalChars)
            {
                if (profileName.IndexOf(c) > -1)
                {
                    DisplayMessageBox("Invalid Profile Name", string.Format("Illegal character {0} found in the profile name. Please rename file to only use characters that would be accepted in filenames.", c), string.Empty);
                    return false;
                }
            }
            return true;
        }
        #endregion

    }
}
