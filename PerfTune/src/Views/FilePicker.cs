using Microsoft.Win32;
using PerfTune.Interfaces;

namespace PerfTune.Views
{
    /// <summary>
    /// Picks a profile file with the common file dialogs. PickSave picks a saved profile to
    /// import (an open dialog), PickLoad picks where a profile is exported to (a save dialog
    /// offering fileName), as ProfileManager passes them.
    /// </summary>
    public class FilePicker : IFilePicker
    {
        private const string ProfileFilter = "Profiles (*.xtu)|*.xtu";

        public string PickFile(string fileName, FilePickerType pickerType)
        {
            FileDialog dialog;
            if (pickerType == FilePickerType.PickLoad)
            {
                dialog = new SaveFileDialog { FileName = fileName, DefaultExt = ".xtu", AddExtension = true, OverwritePrompt = true };
            }
            else
            {
                dialog = new OpenFileDialog { FileName = fileName, CheckFileExists = true };
            }

            dialog.Filter = ProfileFilter;

            // A cancelled dialog gives an empty path, which the callers treat as nothing picked.
            return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
        }
    }
}
