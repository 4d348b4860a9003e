/*
 * The profile list view model: Profiles holds a sortable collection, and selection is tracked by
 * id and SelectedIndex. Methods save, rename, delete, import, export, propose and compare
 * profiles.
 */
using System;
using Intel.Benchmark.SDK.Profile;
using PerfTune.Utilities;

namespace PerfTune.ViewModels
{
    public interface IProfiles
    {
        void CompareOnline(string profileName);
        void DeleteSelectedProfile();
        void ExportProfile(string id);
        bool HWBotEnabled { get; }
        bool ImportProfile();
        void Initialize();
        void OrderChange(string sortorder);
        event Action<HwbotProfileUploadStatus> ProfileUploadStatus;
        SortableObservableCollection<ProfileItemViewModel> Profiles { get; }
        /// <summary>
        /// force defaults to false when omitted.
        /// </summary>
        void ProposeProfile(string id, bool force = false);
        void RenameSelectedProfile();
        void SaveToProfile();
        void SelectItem(string id);
        int SelectedIndex { get; }
        void Unselect();
    }
}
