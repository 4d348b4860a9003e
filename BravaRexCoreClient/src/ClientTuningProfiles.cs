/*
 * Persists tuning profiles in a SQL Compact file through SqlCompactAdapter, using one profile
 * table and two child tables whose rows carry the owning profile's Id in ProfileId. Initialize
 * must run first because it sets the file path that every other method opens. Hardware settings
 * are read, written and deleted only when IUiPlatformDetect reports HWBOT support; when it does
 * not, Initialize passes HWBOT-related property names to RemoveProperties. Each method opens its
 * own adapter, and CreateProfile, RenameProfile and UpdateProfile call other methods here that
 * open further adapters on the same file while their own is still open.
 */
namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using BravaRex.Common;
    using BravaRex.Common.Database;
    using XtuCoreClient;
    using PerfTuneCommon;

    public class ClientTuningProfiles : IClientTuningProfiles
    {
        /// <summary>
        /// This stays empty until Initialize sets it.
        /// </summary>
        string profilePath = string.Empty;

        internal const string ProfilesDbFileName = "Profiles2.sdf";
        const string ProfileStore = "ProfileStore";
        const string ProfileStoreControlSettings = "ProfileStoreControlSettings";
        const string ProfileStoreHardwareSettings = "ProfileStoreHardwareSettings";
        const string ProfileIdProperty = "ProfileId";

        // Core startup tries to grab values from IClientTuningProfiles
        // that reference a full install of Core now.  
        // We will no longer do any work in this constructor.
        public bool Initialize(string overrideFileLocation)
        {
            // The default path is the profile database file under XtuDataDirectory. A non-empty
            // override replaces that path entirely instead of being combined with it.
            this.profilePath = System.IO.Path.Combine(FileSystemCommon.XtuDataDirectory, ProfilesDbFileName);
            if (!string.IsNullOrEmpty(overrideFileLocation))
            {
                this.profilePath = overrideFileLocation;
            }

            if (!IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
            {
                ClearHWBOTProperties();
            }

            return true;
        }

        public List<ClientTuningProfile> GetProfiles()
        {
            List<ClientTuningProfile> clientTuningProfiles;
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                // This runs before Retrieve so the profile table's columns match
                // ClientTuningProfile's properties before its rows are read.
                adapter.AddMissingColumnsInTable<ClientTuningProfile>(ProfileStore);

                clientTuningProfiles = adapter.Retrieve<ClientTuningProfile>(ProfileStore);

                if (clientTuningProfiles != null)
                {
                    foreach (var profile in clientTuningProfiles)
                    {
                        // Each list is cleared before AddRange so settings are never doubled. The
                        // children are fetched with one query per profile, matched on ProfileId;
                        // for example, three profiles cost three control-setting queries.
                        profile.ControlSettings.Clear();
                        profile.ControlSettings.AddRange(adapter.Select<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, new string[] { ProfileIdProperty }, profile.Id));

                        if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                        {
                            profile.HardwareSettings.Clear();
                            profile.HardwareSettings.AddRange(adapter.Select<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, new string[] { ProfileIdProperty }, profile.Id));
                        }
                    }
                }

                // On an old database, a successful CreateDatabase resets each profile's score,
                // temperature and frequency to "- -" and rewrites its settings through
                // UpdateProfile. The profile list is then stored whether or not CreateDatabase
                // succeeded.
                if (adapter.IsOldDatabase)
                {
                    if (adapter.CreateDatabase(this.profilePath) && clientTuningProfiles != null)
                    {
                        foreach (var prof in clientTuningProfiles)
                        {
                            prof.Score = "- -";
                            prof.HighestCPUTemperature = "- -";
                            prof.MaxProcFrequency = "- -";
                            this.UpdateProfile(prof);
                        }
                    }

                    adapter.Store(clientTuningProfiles, ProfileStore);
                }
            }

            return clientTuningProfiles;
        }

        public ClientTuningProfile CreateProfile(ClientTuningProfile profile)
        {
            // A null profile is rejected before any database work is done.
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (SqlCompactAdapter adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                // A fresh Guid always replaces any incoming Id. The argument itself is changed, so
                // the caller's object carries the new Id too.
                profile.Id = Guid.NewGuid();
                adapter.Insert<ClientTuningProfile>(profile, ProfileStore);
                // UpdateProfile then writes the child settings under the new Id. The returned
                // object is a fresh load from the database, not the argument.
                this.UpdateProfile(profile);
                return this.LoadProfile(profile.Id);
            }
        }

        public void DeleteProfile(ClientTuningProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (SqlCompactAdapter adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                // The profile row is removed by Id and its control settings by ProfileId. Hardware
                // rows are removed only when HWBOT is supported, so otherwise they stay in their
                // table.
                adapter.Delete<ClientTuningProfile>(ProfileStore, "Id", profile.Id);
                adapter.Delete<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, ProfileIdProperty, profile.Id);

                if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                {
                    adapter.Delete<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, ProfileIdProperty, profile.Id);
                }
            }
        }

        public ClientTuningProfile LoadProfile(Guid id)
        {
            List<ClientTuningProfile> profiles;
            ClientTuningProfile loadedProfile;
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                // Only the first match is used. An id with no matching row leaves nothing at index
                // 0, so the method throws rather than returning null.
                profiles = adapter.Select<ClientTuningProfile>(ProfileStore, new string[] { "Id" }, id);

                profiles[0].ControlSettings.Clear();
                profiles[0].ControlSettings.AddRange(adapter.Select<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, new string[] { ProfileIdProperty }, id));

                if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
                {
                    profiles[0].HardwareSettings.Clear();
                    profiles[0].HardwareSettings.AddRange(adapter.Select<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, new string[] { ProfileIdProperty }, id));
                }

                loadedProfile = profiles[0];
            }

            return loadedProfile;
        }

        public void RenameProfile(Guid profileId, string newName)
        {
            using (new SqlCompactAdapter(this.profilePath, true))
            {
                // The rename goes through a full load and UpdateProfile, so the profile's child
                // setting rows are deleted and reinserted along with the name change.
                ClientTuningProfile loadedProfile = this.LoadProfile(profileId);
                loadedProfile.Name = newName;
                this.UpdateProfile(loadedProfile);
            }
        }

        public void ShallowUpdate(ClientTuningProfile p)
        {
            using (var adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                // Only the profile row matched on Id is rewritten; child settings are left as they
                // are in the database.
                adapter.Update(new List<ClientTuningProfile>() { p }, ProfileStore, "Id");
            }
        }

        public void UpdateProfile(ClientTuningProfile profile)
        {
            // The support check is read once, so the stamping, delete and insert steps below all
            // act on the same answer.
            var isHWEnabled = IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported;

            using (var adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                ShallowUpdate(profile);

                // Every setting gets this profile's Id before insertion so the rows link back to
                // it. A setting copied from another profile is reassigned here.
                profile.ControlSettings.ForEach(setting => setting.ProfileId = profile.Id);

                if (isHWEnabled)
                {
                    profile.HardwareSettings.ForEach(setting => setting.ProfileId = profile.Id);
                }

                // Existing rows for this profile are deleted only if the child table has any rows
                // at all, found by retrieving the whole table. The insert below then writes the
                // current list, so the rows are replaced; an empty list leaves the profile with no
                // control settings.
                if (adapter.Retrieve<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings).Count > 0)
                {
                    adapter.Delete<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, ProfileIdProperty, profile.Id);
                }

                adapter.Insert<ClientTuningProfile.ControlSetting>(profile.ControlSettings, ProfileStoreControlSettings);

                if (isHWEnabled)
                {
                    // Hardware settings follow the same delete-then-insert replacement as the
                    // control settings.
                    if (adapter.Retrieve<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings).Count > 0)
                    {
                        adapter.Delete<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, ProfileIdProperty, profile.Id);
                    }

                    adapter.Insert<ClientTuningProfile.HardwareSetting>(profile.HardwareSettings, ProfileStoreHardwareSettings);
                }
            }
        }

        private void ClearHWBOTProperties()
        {
            // These profile property names are passed to RemoveProperties for ClientTuningProfile.
            var removeProps = new string[]
            {
                "Score",
                "PreventExport",
                "OverclockingRestricted",
                "EngineeringSample"
            };

            // These names are removed from ControlSetting, leaving its id, value and state fields.
            var removeChildProps = new string[]
            {
                "Name",
                "Units",
                "Min",
                "Max",
                "ReadOnly",
                "ControlType",
                "Category"
            };

            using (var adapter = new SqlCompactAdapter(this.profilePath, true))
            {
                adapter.RemoveProperties<ClientTuningProfile>(removeProps);
                adapter.RemoveProperties<ClientTuningProfile.ControlSetting>(removeChildProps);
            }
        }
    }
}
