/*
 * Backs the profile list screen by mirroring the profile manager's user-visible profiles as
 * ProfileItemViewModel items, tracking one selected index, and letting the user save, import,
 * propose, export, rename, delete, move and sort them. Initialize must run once to fill the list.
 * After that, OnProfilesChanged keeps the list in step by adding, updating and removing items
 * whenever the manager raises its change event. Changes that can shift positions end in
 * ReorderProfiles, which rebuilds the collection with the Default item first and reselects the
 * earlier selection by id. Proposals are throttled by a flag that a 100 ms timer clears, so a
 * repeat proposal inside that window is dropped unless forced.
 */
using Intel.Overclocking.SDK.Profile;
using PerfTune.Managers;
using PerfTune.Utilities;
using PerfTune.ViewModelHelpers;
using PerfTune.Views;
using Intel.Benchmark.SDK.Profile;
using PerfTuneCommon;
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using BravaRex.Core.Client;
using BravaRex.Common;
using XtuCoreClient;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Windows.Threading;

namespace PerfTune.ViewModels
{
    public class ProfilesViewModel : ViewModelBase<ProfilesViewModel>, IExpanderViewModel, IProfiles
    {
        /// <summary>
        /// Attached bool property, false by default, whose value changes are handed to
        /// ExpanderViewModelHandler.Callback; GetExpansionHandler and SetExpansionHandler are its
        /// accessors.
        /// </summary>
        public static readonly DependencyProperty ExpansionHandlerProperty =
            DependencyProperty.RegisterAttached("ExpansionHandler",
                                                typeof(bool),
                                                typeof(ProfilesViewModel),
                                                new UIPropertyMetadata(false, ExpanderViewModelHandler.Callback));

        /// <summary>
        /// Backing field for HWBotEnabled, which SelectItem sets from the selected item's benchmark
        /// label.
        /// </summary>
        bool hwbotEnabled = false;
        IInputManager inputManager;
        IMessageBox msgBox;
        IProfileManager profileManager;
        /// <summary>
        /// Clears IsProfileProposing 100 ms after it is started by ProposeProfile.
        /// </summary>
        DispatcherTimer proposeTimer;
        /// <summary>
        /// Id of the newest item OnProfilesChanged added; ImportProfile reads it to select and
        /// propose what was just imported.
        /// </summary>
        string lastAddedProfileId;
        /// <summary>
        /// -1 means no selection; any other value is meant as an index into Profiles.
        /// </summary>
        int selectedIndex = -1;

        public ProfilesViewModel()
        {
            Profiles = new SortableObservableCollection<ProfileItemViewModel>();

            profileManager = IoC.Resolve<IProfileManager>();
            inputManager = IoC.Resolve<IInputManager>();
            msgBox = IoC.Resolve<IMessageBox>();

            // Keeps Profiles in step with the manager after each change it reports.
            profileManager.OnProfilesChanged += OnProfilesChanged;
            ProfilesVisible = true;

            // Notification of profile to select in ProfilesView screen. From cross profiles like Saving, Importing and Proposing.
            profileManager.OnSelectedIndexChanged += new SelectedIndexChangedHandler(SelectItem);

            // The starting sort is name ascending, which matches the three flags set below;
            // OrderChange toggles from this state.
            SortOrder = "NameAscend";
            AscendingName = true;
            AscendingDate = false;
            AscendingScore = false;
            ProfileSelected = false;
            // Initialize Timer for resetting to false the IsProfileProposing property
            proposeTimer = new DispatcherTimer();
            proposeTimer.Tick += new EventHandler(ProposeTimer_Tick);
            // 100 ms is the window in which a second ProposeProfile call without force is ignored.
            proposeTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            IUiPlatformDetect platformSvc = IoC.Resolve<IUiPlatformDetect>();
            // Score column bounds and benchmark availability depend on whether the platform
            // supports the community features.
            if (platformSvc.IsHWBOTSupported)
            {
                CommunityEnabled = true;
                MinScoreColumn = 80;
                MaxScoreColumn = 10000;

                // the benchmark is only available for up to 128 cores
                IClientLibrary clientSvc = IoC.Resolve<IClientLibrary>();
                // Example: a 16-core processor gives true, a 256-core one gives false.
                BenchmarkEnabled = clientSvc.ServiceInfo.Processor.Cores.Count() <= 128 ? true : false;
            }
            else
            {
                // the community is disabled and these settings are for better UX
                CommunityEnabled = false;
                MinScoreColumn = 5;           // the tuning profiles do not show a score column element which allows it to collapse
                MaxScoreColumn = 5;           // the tuning profiles do not show a score column element which allows it to collapse
                AscendingScore = false;        // tuned profiles are alphabetized by default in the tuning profiles listing
                BenchmarkEnabled = false;    // disabled on non-community platform
            }
        }

        #region View Models

        /// <summary>
        /// Starts with an empty handler, so the event is non-null even with no subscribers.
        /// </summary>
        public event Action<HwbotProfileUploadStatus> ProfileUploadStatus = (a) => { };
        /// <summary>
        /// ReorderProfiles replaces this instance wholesale, so bindings must follow the Profiles
        /// change notice rather than hold on to an old collection.
        /// </summary>
        public SortableObservableCollection<ProfileItemViewModel> Profiles { get; set; }
        public ProfileItemViewModel ImportedProfile { get; set; }
        /// <summary>
        /// The three direction flags drive the sort headers, and OrderChange keeps them consistent
        /// with SortOrder.
        /// </summary>
        public bool AscendingName { get; set; }
        public bool AscendingScore { get; set; }
        public bool AscendingDate { get; set; }

        public bool ProfilesVisible { get; set; }

        public bool CommunityEnabled { get; set; }
        public bool BenchmarkEnabled { get; set; }
        public bool HWBotEnabled
        {
            get { return hwbotEnabled; }
            set
            {
                hwbotEnabled = value;
                NotifyPropertyChanged(p => p.HWBotEnabled);
            }
        }

        private bool _profileSelected;
        /// <summary>
        /// Cached mirror of SelectedIndex &gt;= 0; the SelectedIndex setter updates it and raises
        /// its notice, while this setter raises none.
        /// </summary>
        public bool ProfileSelected
        {
            get { return _profileSelected; }
            set { _profileSelected = value; }
        }

        private bool _proposing;
        /// <summary>
        /// True while a proposal is running or within 100 ms of one. It raises no change
        /// notification.
        /// </summary>
        public bool IsProfileProposing
        {
            get { return _proposing; }
            set { _proposing = value; }
        }

        public int MinScoreColumn { get; set; }

        public int MaxScoreColumn { get; set; }

        public ExpanderTag ProfilesTag { get; private set; }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            // Each assignment, even to the same value, raises notices for both ProfileSelected and
            // SelectedIndex. The items' IsSelected flags are not touched here; SelectItem and
            // Unselect handle those.
            set
            {
                selectedIndex = value;

                // update cached selected state
                ProfileSelected = false;
                if (SelectedIndex >= 0)
                {
                    ProfileSelected = true;
                }

                NotifyPropertyChanged(p => p.ProfileSelected);
                NotifyPropertyChanged(p => p.SelectedIndex);
            }
        }

        public double NameWidth { get; set; }

        /// <summary>
        /// Expected to be one of NameAscend, NameDescend, ScoreAscend, ScoreDescend, DateAscend or
        /// DateDescend. For any other value, ReorderProfiles fills nothing in its switch and only
        /// the Default item survives the rebuild.
        /// </summary>
        public string SortOrder { get; set; }
        #endregion

        #region DependencyPropertys

        public static bool GetExpansionHandler(DependencyObject obj)
        {
            return (bool)obj.GetValue(ExpansionHandlerProperty);
        }

        public static void SetExpansionHandler(DependencyObject obj, bool value)
        {
            obj.SetValue(ExpansionHandlerProperty, value);
        }

        #endregion
        /// <summary>
        /// Manage prompting the user for saving profile and where to place it
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", MessageId = "PerfTune.Managers.InputManager.MessageBox(System.String,System.String,System.String,System.String,System.String,PerfTune.Managers.IMessageBox,System.String,System.Nullable`1<System.Windows.MessageBoxOptions>)")]
        [SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", MessageId = "PerfTune.Managers.IMessageBox.Show(System.String,System.String,System.Windows.MessageBoxButton,System.Windows.MessageBoxImage,System.String)")]
        public void SaveToProfile()
        {
            // The prompt returns the saved profile's id through profileId. A null or empty id
            // makes SelectItem clear the selection instead.
            string profileId;
            inputManager.PromptSaveProfile(string.Empty, out profileId);

            // move to the profile if a new one was saved
            SelectItem(profileId);
        }

        public bool ImportProfile()
        {
            bool profileImported = false;

            // A null path means no file was chosen, so nothing is imported and false is returned.
            string sourcePath = profileManager.PickFile();

            if (null != sourcePath)
            {
                // import the single profile and propose it, no message
                profileImported = profileManager.ImportAndProposeProfile(sourcePath);

                // if import of profile succeeded, propose to the system
                if (profileImported)
                {
                    // select and propose the imported profile
                    if (!string.IsNullOrEmpty(lastAddedProfileId))
                    {
                        SelectItem(lastAddedProfileId);
                        // The proposal runs without force, so it is skipped if another proposal
                        // started within the last 100 ms.
                        ProposeProfile(lastAddedProfileId);
                    }
                }
            }

            return profileImported;
        }

        public void Initialize()
        {
            // Its PropertyName is the one name Expand handles.
            ProfilesTag = new ExpanderTag { PropertyName = "Profiles", ViewModel = this };
            // Reset before filling, so ReorderProfiles finds no earlier selection and the list
            // ends unselected.
            SelectedIndex = -1;

            foreach (XtuTuningProfile profile in profileManager.GetProfiles())
            {
                // Hidden profiles never get an item; OnProfilesChanged applies the same filter.
                if (!profile.IsUserVisible)
                {
                    continue;
                }
                Profiles.Add(new ProfileItemViewModel(profile, this));
            }
            ReorderProfiles();
        }

        public void SelectItem(string id)
        {
            //If there is no profile id, unselect current profile and return.
            if (string.IsNullOrEmpty(id))
            {
                Unselect();
                return;
            }

            // Walks the whole list, clearing IsSelected on each item and setting it only on the
            // match. If nothing matches, every item ends deselected while SelectedIndex keeps its
            // old value.
            for (int i = 0; i < Profiles.Count; i++)
            {
                ProfileItemViewModel profile = Profiles[i];
                profile.IsSelected = false;
                if (profile.Id == id)
                {
                    SelectedIndex = i;
                    profile.IsSelected = true;

                    //Find profile model
                    ProfileItemViewModel matchingProfile = Profiles.FirstOrDefault(n => n.Id == id);
                    if (matchingProfile != null)
                    {
                        profile = matchingProfile;
                        //Notify profile name.
                        SelectedProfileName?.Invoke(profile.DisplayName);
                        // HWBotEnabled is true only for one specific benchmark label and false for
                        // every other label.
                        if (profile.DisplayBenchmark == "XTU 2.0")
                        {
                            HWBotEnabled = true;
                        }
                        else
                        {
                            HWBotEnabled = false;
                        }
                    }
                }
            }
        }

        public event Action<string> SelectedProfileName;

        /// <summary>
        /// Returns null instead of throwing for any index outside 0 to Count - 1.
        /// </summary>
        public ProfileItemViewModel GetProfile(int index)
        {
            if (index >= 0 && index < Profiles.Count)
            {
                return Profiles[index];
            }
            return null;
        }

        /// <summary>
        /// Example: two calls 50 ms apart without force. The first sets IsProfileProposing and
        /// starts the timer; the second finds the flag set and does nothing. With force, the call
        /// proposes regardless. An id not in the list is ignored.
        /// </summary>
        public void ProposeProfile(string id, bool force = false)
        {
            ProfileItemViewModel profile = Profiles.FirstOrDefault(p => p.Id == id);
            if (profile != null && (!IsProfileProposing || force))
            {
                bool err = false;
                try
                {
                    IsProfileProposing = true;
                    // err reports items the manager could not apply; the user is told, but nothing
                    // is rolled back here.
                    profileManager.ProposeProfile(id, out err);

                    if (err)
                    {
                        DisplayMessageBox("Profile Error", "This profile contains invalid items which could not be proposed", string.Empty);
                    }

                    // The timer is started on both the normal and the exception paths, so the flag
                    // clears after 100 ms either way.
                    proposeTimer.Start();
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error proposing profile " + ex.Message);
                    err = true;
                    proposeTimer.Start();
                }
            }
        }

        private void ProposeTimer_Tick(object sender, EventArgs e)
        {
            // Stops itself, so the flag is cleared once per proposal rather than every 100 ms.
            proposeTimer.Stop();
            IsProfileProposing = false;
        }

        public void ExportProfile(string id)
        {
            ProfileItemViewModel profile = Profiles.FirstOrDefault(p => p.Id == id);
            // Only ids present in the visible list are exported.
            if (profile != null)
            {
                profileManager.ExportProfile(id);
            }
        }

        public void RenameSelectedProfile()
        {
            // Default and read-only profiles cannot be renamed; those checks return without any
            // message.
            if (SelectedIndex >= 0 && SelectedIndex < Profiles.Count)
            {
                ProfileItemViewModel profile = Profiles[SelectedIndex];
                if (profile.DisplayName == "Default")
                {
                    return;
                }
                if (profile.IsReadOnly)
                {
                    return;
                }

                // The flag is cleared first. After the rename the item is found again by id,
                // because a new name can move it when the list is sorted by name.
                profile.IsSelected = false;
                inputManager.PromptRenameProfile(profile.Id);

                ReorderProfiles();

                SelectItem(profile.Id);
            }
        }

        public void DeleteSelectedProfile()
        {
            try
            {
                if (SelectedIndex >= 0 && SelectedIndex < Profiles.Count)
                {
                    ProfileItemViewModel profile = Profiles[SelectedIndex];
                    if (profile.DisplayName == "Default")
                    {
                        return;
                    }
                    if (profile.IsReadOnly)
                    {
                        return;
                    }
                    // MessageBoxYesNo returns a nullable bool. Only an explicit true deletes, so
                    // Cancel or a null result does nothing.
                    if (true == inputManager.MessageBoxYesNo(msgBox, "Delete Profile", "Are you sure you want to delete this profile? Deleting this profile will also delete all pairings associated with it.", "Delete", "Cancel", false))
                    {
                        profileManager.DeleteProfile(profile.Id);
                        // A null name tells listeners that no profile is shown. The item itself
                        // leaves Profiles only when the manager's change event reaches
                        // OnProfilesChanged.
                        SelectedProfileName?.Invoke(null);
                        Unselect();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed.
                Logging.LogError("Exception in DeleteSelectedProfile: " + ex.ToString());
            }
        }

        /// <summary>
        /// Swaps the Order values of the item and its neighbour delta places away, then saves both
        /// to the manager. Example with five items: index 4 and delta 1 gives 4 &gt;= 5 - 1, so it
        /// returns; index 1 and delta -1 swaps with index 0.
        /// </summary>
        public void Move(string profileId, int delta)
        {
            for (int i = 0; i < Profiles.Count; i++)
            {
                if (Profiles[i].Id == profileId)
                {
                    if ((delta > 0 && i >= Profiles.Count - delta) || (delta < 0 && i + delta < 0))
                    {
                        return;
                    }

                    int temp = Profiles[i + delta].Order;
                    Profiles[i + delta].Order = Profiles[i].Order;
                    Profiles[i].Order = temp;
                    profileManager.UpdateProfileOrder(Profiles[i].Id, Profiles[i].Order);

                    checked { profileManager.UpdateProfileOrder(Profiles[i + delta].Id, Profiles[i + delta].Order); }

                    break;
                }
            }
            // Reached after a swap or when no item has the id; the bounds check returns before
            // this line.
            ReorderProfiles();
        }

        public void Expand(string propertyName, bool expanded)
        {
            // Only the tag name set in Initialize is handled; other names are ignored.
            switch (propertyName)
            {
                case "Profiles":
                    ProfilesVisible = expanded;
                    NotifyPropertyChanged(p => p.ProfilesVisible); break;
            }
        }

        public void Unselect()
        {
            // Guarded because items can be removed without SelectedIndex being adjusted.
            if (SelectedIndex >= 0 && SelectedIndex < Profiles.Count)
            {
                ProfileItemViewModel profile = Profiles[SelectedIndex];
                profile.IsSelected = false;
            }

            SelectedIndex = -1;
        }

        public void CompareOnline(string profileName)
        {
            BenchmarkLibrary benchmarkInstance = BenchmarkLibrary.Instance;
            //Compare profile data in order to find a correct match.
            HwbotProfileUploadStatus status = benchmarkInstance.CompareOnline(profileName);

            ProfileUploadStatus?.Invoke(status);
        }

        public void OrderChange(string sortorder)
        {
            // Each header toggles between its two directions. With SortOrder at NameAscend,
            // SortName gives NameDescend; pressing it again gives NameAscend and clears the other
            // flags. Score and date start descending on the first press and flip to ascending on
            // the second. An unknown value changes nothing, but the flags are still announced and
            // the list reordered.
            switch (sortorder)
            {
                case "SortName":
                    if (SortOrder == "NameAscend")
                    {
                        SortOrder = "NameDescend";
                        AscendingName = false;
                    }
                    else
                    {
                        SortOrder = "NameAscend";
                        AscendingName = true;
                        AscendingDate = false;
                        AscendingScore = false;
                    }
                    break;
                case "SortScore":
                    if (SortOrder == "ScoreDescend")
                    {
                        SortOrder = "ScoreAscend";
                        AscendingScore = true;
                    }
                    else
                    {
                        SortOrder = "ScoreDescend";
                        AscendingName = false;
                        AscendingDate = false;
                        AscendingScore = false;
                    }
                    break;
                case "SortDate":
                    if (SortOrder == "DateDescend")
                    {
                        SortOrder = "DateAscend";
                        AscendingDate = true;
                    }
                    else
                    {
                        SortOrder = "DateDescend";
                        AscendingName = false;
                        AscendingDate = false;
                        AscendingScore = false;
                    }
                    break;
            }
            NotifyPropertyChanged(p => p.AscendingName);
            NotifyPropertyChanged(p => p.AscendingDate);
            NotifyPropertyChanged(p => p.AscendingScore);
            NotifyPropertyChanged(p => p.SortOrder);
            ReorderProfiles();
        }

        void OnProfilesChanged()
        {
            // The first pass adds items for new visible profiles and copies changed fields into
            // existing ones. Each field is assigned only when it differs from the manager's value.
            foreach (var curProfile in profileManager.GetProfiles().Where(p => p.IsUserVisible))
            {
                ProfileItemViewModel item = Profiles.FirstOrDefault(p => p.Id == curProfile.ProfileId);

                if (item == null)
                {
                    Profiles.Add(new ProfileItemViewModel(curProfile, this));
                    // Remembered for ImportProfile, which selects and proposes the newest
                    // addition.
                    this.lastAddedProfileId = curProfile.ProfileId;
                }
                else
                {
                    if (item.DisplayName != curProfile.ProfileName)
                    {
                        item.DisplayName = curProfile.ProfileName;
                    }
                    if (item.DisplayScore != curProfile.BenchmarkScore)
                    {
                        item.DisplayScore = curProfile.BenchmarkScore;
                    }
                    if (item.PcoreDisplayFrequency != curProfile.MaxPcoreFrequency)
                    {
                        item.PcoreDisplayFrequency = curProfile.MaxPcoreFrequency;
                    }
                    if (item.EcoreDisplayFrequency != curProfile.MaxEcoreFrequency)
                    {
                        item.EcoreDisplayFrequency = curProfile.MaxEcoreFrequency;
                    }
                    if (item.DisplayTemperature != curProfile.HighestCPUTemperature)
                    {
                        item.DisplayTemperature = curProfile.HighestCPUTemperature;
                    }
                    // The Default item's modified date is never refreshed from the manager.
                    if (item.DisplayName != "Default" && item.ModifiedDate != curProfile.ModifiedDate.ToShortDateString())
                    {
                        item.ModifiedDate = curProfile.ModifiedDate.ToShortDateString();
                    }
                };
            }

            // The second pass collects items whose id, compared without regard to case, matches no
            // manager profile, visible or not. Removal waits until after the loop because the
            // collection must not change while it is enumerated.
            var toDeleteProfiles = new List<ProfileItemViewModel>();

            foreach (var curProfile in Profiles)
            {
                try
                {
                    // GetProfiles is called again for each item in the list.
                    XtuTuningProfile profile = profileManager.GetProfiles().FirstOrDefault(p => p.ProfileId.Equals(curProfile.Id, StringComparison.InvariantCultureIgnoreCase));

                    if (profile == null)
                    {
                        toDeleteProfiles.Add(curProfile);
                    }
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex?.ToString() + "Error finding and removing profile");
                }
            }

            toDeleteProfiles.ForEach(p => Profiles.Remove(p));

            ReorderProfiles();
        }

        /// <summary>
        /// Builds a new collection with Default first and the rest in SortOrder, assigns it to
        /// Profiles, announces the change and reselects the earlier item by id.
        /// </summary>
        void ReorderProfiles()
        {
            SortableObservableCollection<ProfileItemViewModel> profilesOrdered = new SortableObservableCollection<ProfileItemViewModel>();
            SortableObservableCollection<ProfileItemViewModel> profiles = new SortableObservableCollection<ProfileItemViewModel>();

            string previouslySelectedProfileId = string.Empty;

            // Read before sorting, because Sort reorders Profiles in place and the index would
            // then point at a different item.
            if (SelectedIndex >= 0 && SelectedIndex < Profiles.Count)
            {
                previouslySelectedProfileId = Profiles[SelectedIndex].Id;
            }

            // Default is pinned to the top whatever the sort; it is filtered out of the sorted
            // part below.
            ProfileItemViewModel profileDefault = Profiles.FirstOrDefault(p => p.DisplayName == "Default");
            if (profileDefault != null)
            {
                profilesOrdered.Add(profileDefault);
            }

            switch (SortOrder)
            {
                case "NameAscend":
                    Profiles.Sort(p => p.DisplayName, ListSortDirection.Ascending);
                    // Name sorts use the sorted list directly, and Default is skipped when the
                    // items are copied.
                    profiles = Profiles;
                    break;
                case "NameDescend":
                    Profiles.Sort(p => p.DisplayName, ListSortDirection.Descending);
                    profiles = Profiles;
                    break;
                case "ScoreAscend":
                    // Score and date sorts group items by their N/A placeholder. Ascending puts
                    // the N/A items first and descending puts them last, and each group keeps the
                    // sorted order. Example: scores 300, N/A, 100 sorted ascending become N/A,
                    // 100, 300.
                    Profiles.Sort(p => p.Score, ListSortDirection.Ascending);
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.DisplayScore == "N/A")
                                profiles.Add(p);
                        }
                    }
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.DisplayScore != "N/A")
                                profiles.Add(p);
                        }
                    }
                    break;
                case "ScoreDescend":
                    Profiles.Sort(p => p.Score, ListSortDirection.Descending);
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.DisplayScore != "N/A")
                                profiles.Add(p);
                        }
                    }
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.DisplayScore == "N/A")
                                profiles.Add(p);
                        }
                    }
                    break;
                case "DateAscend":
                    // Same grouping as the score cases, keyed on ModifiedDate being N/A and sorted
                    // by ModDate.
                    Profiles.Sort(p => p.ModDate, ListSortDirection.Ascending);
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.ModifiedDate == "N/A")
                                profiles.Add(p);
                        }
                    }
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.ModifiedDate != "N/A")
                                profiles.Add(p);
                        }
                    }
                    break;
                case "DateDescend":
                    Profiles.Sort(p => p.ModDate, ListSortDirection.Descending);
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.ModifiedDate != "N/A")
                                profiles.Add(p);
                        }
                    }
                    foreach (var p in Profiles)
                    {
                        if (p.DisplayName != "Default")
                        {
                            if (p.ModifiedDate == "N/A")
                                profiles.Add(p);
                        }
                    }
                    break;
            }

            foreach (ProfileItemViewModel curProfile in profiles)
            {
                if (curProfile.DisplayName != "Default")
                {
                    profilesOrdered.Add(curProfile);
                }
            }

            // The instance is replaced rather than edited, so the notice raised next is what
            // refreshes bindings.
            Profiles = profilesOrdered;
            NotifyPropertyChanged(p => p.Profiles);
            // An empty id, when nothing was selected, makes SelectItem unselect. An id that is no
            // longer present leaves every item deselected.
            SelectItem(previouslySelectedProfileId);
        }

        private void DisplayMessageBox(string caption, string message, string helpTopic)
        {
            // The help variant is used only when a help topic is given.
            if (string.IsNullOrEmpty(helpTopic))
            {
                inputManager.MessageBoxOk(msgBox, caption, message, "OK");
            }
            else
            {
                inputManager.MessageBoxOkWithHelp(msgBox, caption, message, "OK", helpTopic);
            }
        }
    }
}
