/*
 * Implements ISaveInput by showing SaveProfileWindow modally over the main window, either to name
 * a new profile or to rename an existing one.
 */
using PerfTune.Managers;
using PerfTune.ViewModels;
using System.Windows;

namespace PerfTune.Views
{
    public class SaveProfileWrapper : ISaveInput
    {
        public bool PromptSaveProfile(string defaultValue, out string returnValue)
        {
            SaveProfileWindow saveProfileWindow;

            // A null or empty default uses the parameterless constructor. The id is read from the
            // window's view model whether or not the dialog was accepted, and a null dialog result
            // counts as false.
            if (defaultValue == string.Empty || defaultValue == null)
            {
                saveProfileWindow = new SaveProfileWindow();
            }
            else
            {
                saveProfileWindow = new SaveProfileWindow(defaultValue);
            }

            saveProfileWindow.Owner = Application.Current.MainWindow;
            bool result = saveProfileWindow.ShowDialog().GetValueOrDefault();
            returnValue = saveProfileWindow.viewModel.NewProfileId;

            return result;
        }

        public bool PromptRenameProfile(string profileId)
        {
            SaveProfileWindow saveProfileWindow = new SaveProfileWindow();
            saveProfileWindow.Owner = Application.Current.MainWindow;
            // The id to rename is set before ShowDialog, so the window has it when it opens.
            saveProfileWindow.viewModel.RenameProfileId = profileId;
            bool result = saveProfileWindow.ShowDialog().GetValueOrDefault();

            return result;
        }
    }
}
