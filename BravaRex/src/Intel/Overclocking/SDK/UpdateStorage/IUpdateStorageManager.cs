namespace Intel.Overclocking.SDK.UpdateStorage
{
    /// <summary>
    /// This interface is a manager interface that can manage and control all the update processing storage
    /// </summary>
    public interface IUpdateStorageManager
    {
        #region APIS
        /// <summary>
        /// This API will initialize the update storage
        /// </summary>
        bool Initialize();

        /// <summary>
        /// This will find out how many days it has been since the last update check
        /// </summary>
        int DaysSinceLastUpdateCheck();

        /// <summary>
        /// This will download the latest update file
        /// </summary>
        bool DownloadLatestUpdateFile();

        /// <summary>
        /// This will read the manifest of the local update file
        /// </summary>
        bool GetUpdateManifest(uint platformId, out Intel.Overclocking.SDK.UpdateProcessing.UpdateManifest manifest);

        #endregion /*APIS*/
    }
}
