/*
 * Manages saved XtuTuningProfile entries: list, propose, import, export, rename, reorder, delete,
 * and save the active values. Events cover imports, renames, list changes and selection.
 */
using System;
using System.Collections.Generic;
using Intel.Overclocking.SDK.Profile;

namespace PerfTune
{
    public interface IProfileManager
    {
        XtuTuningProfile DefaultProfile { get; }
        void DeleteProfile(string profileId);
        void ExportProfile(string id);
        List<XtuTuningProfile> GetProfiles();
        bool ImportAndProposeProfile(string filepath);
        bool IsReservedProfile(string name);
        event Action OnProfileImported;
        event Action<string, string> OnProfileRenamed;
        event Action OnProfilesChanged;
        event SelectedIndexChangedHandler OnSelectedIndexChanged;
        string PickFile();
        /// <summary>
        /// containsInvalidItems is an out flag the caller checks after proposing a profile by id.
        /// </summary>
        void ProposeProfile(string profileId, out bool containsInvalidItems);
        string SaveActiveValuesAsProfile(string profileName);
        void UpdateProfileName(string originalProfileId, string newName);
        void UpdateProfileOrder(string profileId, int order);
    }
}
