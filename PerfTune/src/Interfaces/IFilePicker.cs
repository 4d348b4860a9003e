namespace PerfTune.Interfaces
{
    public interface IFilePicker
    {
        /// <summary>
        /// Returns the chosen path, or an empty string when the user cancels.
        /// </summary>
        string PickFile(string fileName, FilePickerType pickerType);
    }
}
