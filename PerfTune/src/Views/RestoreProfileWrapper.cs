namespace PerfTune.Views
{
    using PerfTune.Interfaces;

    /// <summary>
    /// Wraps RestoreProfileWindow() call so we don't have to add it as a reference
    /// in PerfTuneServiceLayer project.
    /// </summary>
    public class RestoreProfileWrapper : IRestoreProfileWrapper
    {
        /// <summary>
        /// Displays RestoreProfileWindow and blocks until user selects a boot profile.
        /// </summary>
        /// <param name="profileId">The boot profile selected by the user</param>
        /// <returns>True if a boot profile was selected, false otherwise.</returns>
        public bool RestoreProfile(out RestoreProfileType profileId)
        {
            RestoreProfileWindow window = new RestoreProfileWindow();
            // ShowDialog blocks until the window closes, so ProfileId is final when it is read
            // next.
            window.ShowDialog();
            profileId = window.ProfileId;

            // Any value other than None counts as a selection, including Default.
            return profileId != RestoreProfileType.None;
        }
    }
}
