/*
 * Keeps the tuning profiles in the service's profile library in step with the client: it reads,
 * creates, renames, updates and deletes them through that library, and passes a newly generated
 * hash with each write. Initialize must run first, because it caches the platform's tuning
 * controls and rewrites stored profiles after removing two fixed control IDs from them. The
 * default profile is fetched once and then kept in a field, so later calls do not ask the library
 * for it again. Most methods catch exceptions, log them and report failure through their return
 * value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Overclocking.SDK.Profile;
using Intel.Overclocking.SDK.Tuning;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace Xtu3ServiceLayer
{
    public class Xtu3ProfilesModel : IProfilesModel
    {
        private ITuningLibrary tuningLibrary;
        private IProfileLibrary profileLib;
        private List<TuningControl> currentTuningControls;
        private XtuTuningProfile defaultProfile;

        /// <summary>
        /// Resolves the client library from the IoC container, so an IClientLibrary must already be
        /// registered when this constructor runs.
        /// </summary>
        public Xtu3ProfilesModel() : this(IoC.Resolve<IClientLibrary>())
        {
        }

        public Xtu3ProfilesModel(IClientLibrary clientLibrary)
        {
            tuningLibrary = clientLibrary.Tuning;
            profileLib = clientLibrary.ProfileLibrary;
        }

        public bool Initialize()
        {
            // get tuning controls for the platform
            currentTuningControls = IoC.Resolve<IPerfTuneModel>().GetAllControls();

            Log.LogInformation("Initializing Profiles Model.");
            List<XtuTuningProfile> profiles = profileLib.GetProfiles();
            
            // Because the && short-circuits, each profile is first conformed in memory. Only one
            // that actually changed and is not the default profile is written back, so a conformed
            // default profile stays unsaved. The default is looked up for each profile, but after
            // the first non-null result it comes from the cached field.
            foreach (XtuTuningProfile profile in profiles)
            {
                // save all acceptable profiles with the new format;
                if (ConformProfileToCurrentStandards(profile) && (GetDefaultProfile() == null || profile.ProfileId != GetDefaultProfile().ProfileId))
                {
                    UpdateProfile(profile);
                }
            }

            Log.LogInformation("Finished initializing Profiles Model");
            return true;
        }

        /// <summary>
        /// This removes invalid control ID entries on a profile.
        /// </summary>
        public bool ConformProfileToCurrentStandards(XtuTuningProfile profile)
        {
            // Each of the four checks removes every matching entry from either the profile's
            // controls or its proposed values and then sets the flag. The result is true when
            // anything was removed, and false when the profile held neither ID.
            bool ifChanged = false;

            if (profile.Controls.Contains(tc => tc.Id == 3489660933u.ToString()))
            {
                profile.Controls.RemoveAll(tc => tc.Id == 3489660933u.ToString());
                ifChanged = true;
            }

            if(profile.TuningProfile.ProposedValues.Contains(tc => tc.ControlId == 3489660933u.ToString()))
            {
                profile.TuningProfile.ProposedValues.RemoveAll(tc => tc.ControlId == 3489660933u.ToString());
                ifChanged = true;
            }

            if (profile.Controls.Contains(tc => tc.Id == 3489660934u.ToString()))
            {
                profile.Controls.RemoveAll(tc => tc.Id == 3489660934u.ToString());
                ifChanged = true;
            }
            if (profile.TuningProfile.ProposedValues.Contains(tc => tc.ControlId == 3489660934u.ToString()))
            {
                profile.TuningProfile.ProposedValues.RemoveAll(tc => tc.ControlId == 3489660934u.ToString());
                ifChanged = true;
            }
            return ifChanged;
        }

        public XtuTuningProfile GetDefaultProfile()
        {
            // Only a non-null profile is cached, so while the library returns null, every call
            // asks it again.
            if (defaultProfile == null)
            {
                XtuTuningProfile profile = profileLib.GetDefaultProfile();
                if (profile != null)
                {
                    defaultProfile = profile;
                }
            }
            return defaultProfile;
        }

        public List<XtuTuningProfile> GetProfiles()
        {
            return profileLib.GetProfiles();
        }

        public bool CreateProfile(XtuTuningProfile profile, out string profileId)
        {
            profileId = string.Empty;
            try
            {
                // The profile is added and then looked up again by name to learn the ID the
                // library gave it. If that lookup finds nothing, the method returns false and
                // profileId stays empty.
                profileLib.AddProfile(profile, GenerateHashCode(), false, false);
                XtuTuningProfile createdProfile = profileLib.GetProfile(profile.ProfileName);
                if (createdProfile != null)
                {
                    profileId = createdProfile.ProfileId;
                    return true;
                }
                else
                {
                    Logging.LogError("Failed to create new profile with ID: " + profile.ProfileId);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.ToString() + " Failed to create new profile with ID: " + profile.ProfileId);
            }

            return false;
        }

        public bool DeleteProfile(string profileId)
        {
            try
            {
                foreach (XtuTuningProfile tuningProfile in GetProfiles())
                {
                    if (tuningProfile.ProfileId.Equals(profileId))
                    {
                        profileLib.RemoveProfile(tuningProfile.ProfileName);
                        return true;
                    }
                }
                // When no profile has the ID, the miss is logged but true is still returned, so
                // false comes only from an exception.
                Logging.LogError("Could not find the specified profile for deletion: " + profileId);
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.ToString() + "Failed to delete profile with ID = " + profileId);
                return false;
            }
        }

        public void RenameProfile(string profileId, string newName)
        {
            try
            {
                // Get the profile and update it
                XtuTuningProfile profileToRename = GetProfiles().SingleOrDefault(p => p.ProfileId.Equals(profileId));
                if (profileToRename != null)
                {
                    // Any existing profile already called newName is removed first, and the
                    // renamed profile then takes that name. Renaming to a name in use therefore
                    // deletes the other profile. If two profiles share the ID, SingleOrDefault
                    // throws, and the exception is logged.
                    profileLib.RemoveProfile(newName);
                    profileToRename.ProfileName = newName;
                    profileLib.UpdateProfile(profileToRename, GenerateHashCode(), true);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.ToString() + " Failed to rename profile ID = " + profileId);
            }
        }

        public bool UpdateProfile(XtuTuningProfile profile)
        {
            try
            {
                profileLib.UpdateProfile(profile, GenerateHashCode(), false);
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogError(ex.ToString() + " Failed to update profile: " + profile.ProfileName);
                return false;
            }
        }

        /// <summary>
        /// Hashes, with SHA-256, the current local time formatted to the minute on a 12-hour clock
        /// with AM/PM, joined with two fixed strings. It writes each of the 32 digest bytes as two
        /// lowercase hex digits, giving 64 characters. The value changes each minute, and calls
        /// within the same minute return the same string.
        /// </summary>
        private string GenerateHashCode()
        {
            string timeDecay = String.Format("{0:yyyy-MM-dd_hh-mm-tt}", DateTime.Now);
            string salt = "<salt>";
            string targetApp = "<app-id>";

            using (SHA256 hash = new SHA256Managed())
            {
                byte[] hashData = hash.ComputeHash(Encoding.UTF8.GetBytes(timeDecay + salt + targetApp));
                StringBuilder result = new StringBuilder();
                for (int i = 0; i < hashData.Length; i++)
                {
                    result.Append(hashData[i].ToString("x2"));
                }
                return result.ToString();
            }
        }
    }
}
