/*
 * Drives the save-profile dialog. It lists existing profiles as SaveProfileViewModel items, copies
 * a clicked profile's name into the dialog, and validates and applies the name when Save is
 * pressed. When RenameProfileId is set, that profile is renamed; otherwise the active values are
 * saved as a new profile and its id is kept in NewProfileId. SaveButtonClick returns true only for
 * an accepted name and shows a message for each rejection.
 */
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using PerfTune.Managers;
using PerfTuneCommon;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Collections.Generic;

namespace PerfTune.ViewModels
{
    public class SaveProfileWindowViewModel : ViewModelBase<SaveProfileWindowViewModel>
    {
        public SaveProfileWindowViewModel()
        {
            this.Profiles = new List<SaveProfileViewModel>();
        }

        public List<SaveProfileViewModel> Profiles { get; set; }
        public string RenameProfileId { get; set; }
        public string NewProfileId { get; set; }


        #region Event Handling Methods
        public string OnItemSelected(object sender, string profileId)
        {
            IProfileManager profileManager = IoC.Resolve<IProfileManager>();
            SaveProfileViewModel p = Profiles.FirstOrDefault(profile => profile.Id == profileId);

            Profiles.ForEach(profile => profile.IsSelected = false);
            //Update name in the ProfileSave screen (when dialog shows up - TextBox)
            if (p != null)
            {
                p.IsSelected = true;
                return p.DisplayName;
            }
            return String.Empty;
        }

        /// <summary>
        /// Checks run in order: empty name, characters not allowed in file names, reserved names,
        /// then an existing profile with the same name ignoring case. Each failure shows a message
        /// and returns false.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", Justification = "Not localized")]
        public bool SaveButtonClick(string name)
        {
            IInputManager inputManager = IoC.Resolve<IInputManager>();
            IMessageBox msgBox = IoC.Resolve<IMessageBox>();
            string ErrorMessage = StringHelpers.GetInvalidProfileNameCharsString();
            bool success = false;

            if (string.IsNullOrEmpty(name))
            {
                inputManager.MessageBoxOk(msgBox, "Invalid Profile Name", "Please enter a non-empty name", "OK", "InvalidProfileNameWarning");
                return false;
            }

            // The name must also be valid as a file name, so the first character the platform
            // rejects stops the save.
            char[] illegalChars = Path.GetInvalidFileNameChars();
            foreach (char illegalChar in illegalChars)
            {
                if (name.IndexOf(illegalChar) > -1)
                {
                    inputManager.MessageBoxOk(msgBox, "Invalid Profile Name", string.Format(CultureInfo.InvariantCulture, "Illegal character {0} found in the profile name. Please only use characters that would be accepted in filenames", illegalChar), "OK", "InvalidProfileNameWarning");
                    return false;
                }
            }

            IProfileManager profileManager = IoC.Resolve<IProfileManager>();
            if (profileManager.IsReservedProfile(name))
            {
                inputManager.MessageBoxOk(msgBox,
                                          "Invalid Profile Name",
                                          "The name \"" + name + "\" is a reserved profile name and cannot be overwritten",
                                          "OK",
                                          "ReservedProfileNameWarning");
                return false;
            }

            Logging.LogInfo("Rename Profile Id is: " + RenameProfileId);

            // Both sides are upper-cased with the invariant culture, so Work and WORK count as the
            // same profile.
            XtuTuningProfile selectedExistingProfile = profileManager.GetProfiles().FirstOrDefault(p => p.ProfileName.ToUpper(CultureInfo.InvariantCulture) == name.ToUpper(CultureInfo.InvariantCulture));

            if (selectedExistingProfile != null)
            {
                // Default can never be overwritten, whatever casing it is stored with.
                if (selectedExistingProfile.ProfileName.ToUpper(CultureInfo.InvariantCulture) == "DEFAULT")
                {
                    inputManager.MessageBoxOk(msgBox,
                                              "Invalid Profile Name",
                                              "The Default profile cannot be overwritten",
                                              "OK",
                                              "DefaultOverwriteProfileNameWarning");
                    return false;
                }

                if (selectedExistingProfile.IsReadOnly)
                {
                    inputManager.MessageBoxOk(msgBox,
                                            string.Empty,
                                            "The default profile, or read-only profiles cannot be overwritten",
                                            "OK",
                                            "EmptyProfileNameWarning");
                    return false;
                }

                // set the alert
                Logging.LogWarning("A profile with this name existing was located");

                // Rename example with RenameProfileId X on profile Work: entering Work returns
                // true with no change, while entering work matches X ignoring case, fails the
                // exact check and renames the profile to work. A match on a different profile
                // falls through to the overwrite prompt.
                if (!string.IsNullOrEmpty(RenameProfileId))
                {
                    if (selectedExistingProfile.ProfileName.Equals(name, StringComparison.InvariantCulture)
                        && selectedExistingProfile.ProfileId.Equals(RenameProfileId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // then we are attempting to rename the profile to itself
                        Logging.LogInfo("Attempt to rename profile to itself");
                        return true;
                    }

                    if (selectedExistingProfile.ProfileId.Equals(RenameProfileId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        profileManager.UpdateProfileName(RenameProfileId, name);
                        return true;
                    }
                }

                // show the user a prompt
                if (false == inputManager.MessageBoxYesNo(msgBox, string.Empty, "Would you like to overwrite the profile that already has this name?", "Yes", "No", false).GetValueOrDefault())
                {
                    return false;
                }

                // With RenameProfileId set, this renames that profile to the taken name; otherwise
                // it saves a new profile under the name.
                success = CreateOrUpdateProfile(profileManager, name);
                if (!success)
                {
                    inputManager.MessageBoxOk(msgBox, "Failed to save profile", "Your Profile has failed to save", "OK");
                }

            }
            else
            {
                success = CreateOrUpdateProfile(profileManager, name);
                if (!success)
                {
                    inputManager.MessageBoxOk(msgBox, "Failed to save profile", "Your Profile has failed to save", "OK");
                }
            }


            return success;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// The rename path always reports success, so only creation can return false.
        /// </summary>
        private bool CreateOrUpdateProfile(IProfileManager profileManager, string name)
        {
            bool success;

            if (!string.IsNullOrEmpty(RenameProfileId))
            {
                profileManager.UpdateProfileName(RenameProfileId, name);
                success = true;
            }
            else
            {
                success = CreateNewProfile(profileManager, name);
            }

            return success;
        }

        private bool CreateNewProfile(IProfileManager profileManager, string profileName)
        {
            // The manager returns the new profile's id; an empty id is treated as a failed save
            // and logged.
            NewProfileId = profileManager.SaveActiveValuesAsProfile(profileName);

            if (NewProfileId == "")
            {
                Log.LogError("Profile with the name {0} failed to save", profileName);
                return false;
            }

            Log.LogInformation("Profile with the name {0} is saved", profileName);
            return true;
        }

        private Visibility __ProposedValueMessageVisibility;
        /// <summary>
        /// Raises its change notice by name on every assignment.
        /// </summary>
        public Visibility ProposedValueMessageVisibility
        {
            get { return __ProposedValueMessageVisibility; }
            set { __ProposedValueMessageVisibility = value; NotifyPropertyChanged("ProposedValueMessageVisibility"); }
        }
        #endregion
    }
}
