/*
 * Tracks the software update state shown to the user and keeps its settings as values under one
 * current-user registry key. BeginPerformCheck starts a worker thread running DoUpdateCheck, which
 * downloads the latest update file, reads the manifest and compares its version with the newer of
 * the running assembly's version and any ignored version. Every UpdateStatus assignment raises
 * OnStatusChanged, so listeners hear Checking first and then UpToDate, Available or CheckError
 * from the worker thread. IgnoreUpdate, UpdateDisable and ClearIgnoredUpdates write the registry
 * values that the getters read back.
 */
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using Intel.Overclocking.SDK.UpdateProcessing;
using Intel.Overclocking.SDK.UpdateStorage;
using Microsoft.Win32;
using PerfTuneCommon;
using System;
using System.Reflection;
using System.Threading;

namespace PerfTune.Models.SoftwareUpdate
{
  public class UpdateModel : IUpdateModel
  {
    private readonly IProcessLaunchLibrary processLauncher = IoC.Resolve<IProcessLaunchLibrary>();
    private UpdateStatus status;
    private Thread updateCheckThread;
    private uint _platformId;
    /// <summary>
    /// Blocks a second check thread: it is set before the thread starts and cleared in
    /// DoUpdateCheck's finally block, even after an exception.
    /// </summary>
    private bool threadRunning;

    public event UpdateStatusHandler OnStatusChanged;

    public event DisableHandler OnDisableChanged;

    public string UpdateVersion { get; private set; }

    public bool ManualCheck { get; set; }

    /// <summary>
    /// Setting raises OnStatusChanged synchronously on the setting thread, even when the value is
    /// unchanged; during a check that thread is the worker, not the UI thread.
    /// </summary>
    public UpdateStatus UpdateStatus
    {
      get
      {
        return status;
      }
      set
      {
        status = value;
        if (OnStatusChanged != null)
        {
          OnStatusChanged(value);
        }
      }
    }

    public string LastUpToDate
    {
      get
      {
        try
        {
          RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService");
          if (registryKey != null)
          {
            // Returns the text SetUpToDateTime stored, or null if the key exists without a string
            // value of that name; the result is empty if the key is missing or the read fails.
            return registryKey.GetValue("SWUtoDate") as string;
          }
        }
        catch (Exception ex)
        {
          Logging.LogError(ex?.ToString() + "Exception getting date of last time XTU was up to date");
        }

        return string.Empty;
      }
    }

    public bool UpdateDisable
    {
      get
      {
        try
        {
          RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService");
          // Updates count as disabled only when the value is the string "0"; a missing value, "1"
          // or a non-string value reads as enabled.
          if (registryKey != null && (registryKey.GetValue("SWUDisplay") as string) == "0")
          {
            return true;
          }
        }
        catch (Exception ex)
        {
          Logging.LogError(ex?.ToString() + "Exception getting software update suppression info");
        }

        return false;
      }
      set
      {
        if (value)
        {
          DisableUpdater();
        }
        else
        {
          EnableUpdater();
        }

        // The event fires even when the registry write failed, because the helpers log and swallow
        // their exceptions.
        if (OnDisableChanged == null)
        {
          return;
        }

        OnDisableChanged(value);
      }
    }

    public string IgnoreVersion
    {
      get
      {
        try
        {
          RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService");
          if (registryKey != null)
          {
            string ignoredVersion = registryKey.GetValue("IgnoreVersion") as string;
            if (!string.IsNullOrEmpty(ignoredVersion))
            {
              return ignoredVersion;
            }
          }
        }
        catch (Exception ex)
        {
          Logging.LogError(ex?.ToString() + "Exception getting ignored updated version info");
        }

        return string.Empty;
      }
      set
      {
        try
        {
          // The key is opened writable and created when missing. A null value makes SetValue
          // throw, which is logged and leaves the stored version as it was.
          RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
          if (registryKey == null)
          {
            registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\XTUService");
          }

          registryKey.SetValue("IgnoreVersion", value);
          registryKey.Close();
        }
        catch (Exception ex)
        {
          Logging.LogError(ex?.ToString() + "Exception while setting ignored update version number");
        }
      }
    }

    private void DoUpdateCheck()
    {
      bool upToDate = true;
      try
      {
        try
        {
          // A failed download sets CheckError but the check goes on; unless an exception follows,
          // the status is set again below from whatever manifest GetUpdateManifest reports.
          if (!UpdateStorageManager.Instance.DownloadLatestUpdateFile())
          {
            UpdateStatus = UpdateStatus.CheckError;
          }

          Version otherVersion;
          // The bar is the newer of the ignored and running versions: with 2.0 ignored and 1.5
          // running, a 1.8 manifest counts as up to date and 2.1 as available. A malformed ignored
          // string throws FormatException here and ends as CheckError.
          if (!string.IsNullOrEmpty(IgnoreVersion))
          {
            otherVersion = new Version(IgnoreVersion);
            if (otherVersion < Assembly.GetExecutingAssembly().GetName().Version)
            {
              otherVersion = Assembly.GetExecutingAssembly().GetName().Version;
            }
          }
          else
          {
            otherVersion = Assembly.GetExecutingAssembly().GetName().Version;
          }

          UpdateManifest manifest;
          // When no manifest is returned, upToDate stays true and the check reports UpToDate.
          if (UpdateStorageManager.Instance.GetUpdateManifest(_platformId, out manifest) && otherVersion < manifest.Version)
          {
            UpdateVersion = manifest.Version.ToString();
            upToDate = false;
          }
        }
        catch (Exception ex)
        {
          Log.LogWarning(string.Format("Error checking for update manifest: {0}", ex));
          UpdateStatus = UpdateStatus.CheckError;
          return;
        }

        // This is skipped after an exception, so a CheckError status from the exception is kept.
        if (upToDate)
        {
          SetUpToDateTime();
          UpdateStatus = UpdateStatus.UpToDate;
        }
        else
        {
          UpdateStatus = UpdateStatus.Available;
        }
      }
      finally
      {
        // Runs on every path, including the early return in the catch, so a later
        // BeginPerformCheck can start a new thread.
        threadRunning = false;
      }
    }

    public void BeginPerformCheck()
    {
      // Checking is raised even while an earlier check is still running, and it is raised twice
      // when a new thread starts.
      UpdateStatus = UpdateStatus.Checking;
      try
      {
        if (!threadRunning)
        {
          Logging.LogInfo("Creating update thread");
          UpdateStatus = UpdateStatus.Checking;
          threadRunning = true;
          // A plain Thread is a foreground thread, so the process stays alive until the check
          // ends.
          updateCheckThread = new Thread(DoUpdateCheck);
          updateCheckThread.Start();
        }
        else
        {
          Logging.LogInfo("Update thread was already running");
        }
      }
      catch (Exception ex)
      {
        Logging.LogError("Exception occurred setting up software update dialog: " + ex?.ToString());
      }
    }

    public void LaunchReleaseNotes()
    {
      string uri = null;
      if (string.IsNullOrEmpty(uri))
      {
        return;
      }

      if (!new Uri(uri).Host.ToLower().Equals("downloadmirror.vendor.example"))
      {
        Log.LogWarning("Release notes URL has invalid host name - {0}", uri);
      }
      else if (new Uri(uri).PathAndQuery.Length > 255)
      {
        Log.LogWarning("Release notes URL resource path too long - {0}", uri);
      }
      else
      {
        try
        {
          processLauncher.LaunchUriProcess(new Uri(uri));
        }
        catch (Exception ex)
        {
          Logging.LogError(ex?.ToString() + "Exception launching release notes process");
        }
      }
    }

    public void LaunchDownloadCenter()
    {
      string uri = "https://www.vendor.example/content/www/us/en/download/17881/29183/download.html";
      try
      {
        processLauncher.LaunchUriProcess(new Uri(uri));
      }
      catch (Exception ex)
      {
        Logging.LogError(ex?.ToString() + "Exception launching download center process");
      }
    }

    public void IgnoreUpdate()
    {
      // UpdateVersion stays null until a check finds a newer version; while it is null, the
      // setter's SetValue throws and logs, yet the status still becomes Ignored.
      IgnoreVersion = UpdateVersion;
      UpdateStatus = UpdateStatus.Ignored;
    }

    public void ClearIgnoredUpdates()
    {
      try
      {
        using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true))
        {
          // The null-conditional skips a missing key; DeleteValue on an absent value throws, which
          // is logged.
          registryKey?.DeleteValue("IgnoreVersion");
        }
      }
      catch (Exception ex)
      {
        Logging.LogError(ex?.ToString() + "Exception while clearing ignored update version number");
      }
    }

    private void DisableUpdater()
    {
      try
      {
        RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
        if (registryKey == null)
        {
          registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\XTUService");
        }

        registryKey.SetValue("SWUDisplay", "0");
        registryKey.Close();
        // During a manual check the current status is kept; otherwise it is reset to None.
        if (ManualCheck)
        {
          return;
        }

        UpdateStatus = UpdateStatus.None;
      }
      catch (Exception ex)
      {
        Logging.LogError(ex?.ToString() + "Exception while disabling software update");
      }
    }

    private void EnableUpdater()
    {
      try
      {
        RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
        if (registryKey == null)
        {
          registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\XTUService");
        }

        registryKey.SetValue("SWUDisplay", "1");
        registryKey.Close();
      }
      catch (Exception ex)
      {
        Logging.LogError(ex?.ToString() + "Exception while enabling software update");
      }
    }

    private void SetUpToDateTime()
    {
      try
      {
        RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
        if (registryKey == null)
        {
          registryKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\XTUService");
        }

        // Stores local time formatted with the current culture, which LastUpToDate reads back as
        // text.
        registryKey.SetValue("SWUtoDate", DateTime.Now.ToString());
        registryKey.Close();
      }
      catch (Exception ex)
      {
        Logging.LogError(ex?.ToString() + "Exception while setting up to date time");
      }
    }
  }
}
