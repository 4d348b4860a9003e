namespace BravaRex.XtuApplication
{
    using System;
    using System.Linq;
    using BravaRex.Common;
    using Intel.Overclocking.SDK.UpdateProcessing;
    using Intel.Overclocking.SDK.UpdateStorage;

    /// <summary>
    /// The update-file half of XtuTuning: fetching the ISO update file and applying its records
    /// to the ISO table.
    /// </summary>
    public partial class XtuTuning
    {
        /// <summary>
        /// Applies the ISO records of the local update file (Update.xml in the XTU data folder),
        /// first downloading a newer file when checkEveryNDays is positive and at least that many
        /// days have passed since the local file was written. With 0, as at start-up, only the
        /// local file is read. False when the file holds a record of an unknown version or
        /// applying it fails; errors are logged, never thrown.
        /// </summary>
        public bool DownloadLatestManifest(int checkEveryNDays = 0)
        {
            try
            {
                if (checkEveryNDays > 0 && UpdateStorageManager.Instance.DaysSinceLastUpdateCheck() >= checkEveryNDays)
                {
                    Log.LogInformation("Checking for a newer ISO update file");
                    UpdateStorageManager.Instance.DownloadLatestUpdateFile();
                }

                var manifest = new UpdateManifest
                {
                    IsoUpdateRecords = UpdateProcessing.Instance.LoadUpdateISOValues().OfType<ISOUpdateRecord>().ToList()
                };
                return UpdateInternalValuesFromManifest(manifest);
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to apply the ISO update file: " + ex);
                return false;
            }
        }
    }
}
