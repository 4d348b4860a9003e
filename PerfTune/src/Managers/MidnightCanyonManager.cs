using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using BravaRex.Common.ProcessWatcher;
using PerfTune.Interfaces;
using PerfTune.Managers.Interfaces;
using PerfTune.Views.Modals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Windows;
using System.Collections.Generic;
using XtuCoreClient;
using Intel.Overclocking.SDK.Profile;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PerfTune.Managers
{
  /// <summary>
  /// Keeps app-to-profile and hotkey-to-profile pairing in step with the profile library and the
  /// saved user state. Only one of the two pairing modes is resumed at start-up. A background
  /// thread watches the power line and the battery level whenever the machine has a battery.
  /// </summary>
  public class MidnightCanyonManager : IMidnightCanyonManager, IDisposable
  {
    /// <summary>
    ///   Saved current state of pairing. 
    /// </summary>
    private const string StateKey = "AppTuneState";

    /// <summary>
    /// Hotkey-Profile Pairing saved state key. 
    /// </summary>
    private const string HotkeyPairingStateKey = "HotkeyPairingOn";

    /// <summary>
    ///   Profile to be used as baseline profile. No title.
    /// </summary>
    private const string BaselineProfileName = "No Profile Pairing";
    private INavigationViewModel navigationViewModel;
    private IProfileManager profileManager;
    private IManualTuningManager tuningManager;
    private IStateManager stateManager;
    private IOperationNotifier operationNotifier;

    /// <summary>
    /// Gets or sets whether the Hotkey-Profile pairing legal prompt is suppressed. 
    /// </summary>
    private bool IsHotkeyProfilePairLegalPromptSuppressed
    {
      get
      {
        // Either stored flag suppresses the prompt, but the setter writes only the first one.
        return stateManager.GetBoolState("HotkeyProfilePairSuppress") == true ||
          stateManager.GetBoolState("LegalSuppress") == true;
      }
      set
      {
        stateManager.UpdateState("HotkeyProfilePairSuppress", value ? bool.TrueString : bool.FalseString);
      }
    }

    // AC/Battery Pairing support
    private IAppProfileLibrary appProfileLibrary = Intel.Overclocking.SDK.Profile.AppProfileLibrary.Instance;
    private bool midnightCanyonAvailable = false;
    private Thread batteryMonitorThread = null;

    /// <summary>
    ///   Registers a notification call back when a new profile is successfully imported.
    /// </summary>
    public event Action OnNewProfileImported = () => { };

    /// <summary>
    ///   Occurs when the state of Midnight Canyon is changed. 
    /// </summary>
    public event Action OnMidnightCanyonSupportChanged = () => { };

    /// <summary>
    /// Occurs when the profile list(pareameters: PSlist, TPlist, ProfileId or Name) changes and we provide 
    /// the updated profile list.
    /// </summary>
    public event Action OnProfileListChanged = () => { };

    /// <summary>
    /// Occurs when an update to the process/profile list is required.
    /// </summary>
    public event Action OnProcessProfileListChanged = () => { };

    /// <summary>
    /// Occurs when battery monitor options is available. 
    /// </summary>
    public event Action OnBatteryMonitorOpt = () => { };

    /// <summary>
    /// Occurs when power source is online. 
    /// </summary>
    public event Action OnPowerOnline = () => { };

    /// <summary>
    /// Occurs when a process is active.
    /// </summary>
    public event UpdateActiveProcess OnActiveProcessChanged = (profileName) => { };

    ///event is raised when the Overclocking SDK App-Profile Library updates
    public event Action OnAppProfilePairingRunningChanged = () => { };

    /// <summary>
    /// Raised when Hotkey-Profile pair is enabled/Disabled.
    /// </summary>
    public event Action OnHotkeyPairingListChanged;

    /// <summary>
    ///   A representation of power source
    /// </summary>
    private bool OnPowerSource { get; set; }

    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "all avenues are being covered, SCA just doesn't consider abort a valid dipose route, which it is according to documentation")]
    public MidnightCanyonManager(IRegistryAbstraction reg, IProfileManager profileMgr, IManualTuningManager tuneMgr, IStateManager stateMgr)
    {
      Contract.Assert(reg != null, "RegistryAbstraction must not be null");
      Contract.Assert(profileMgr != null, "ProfileManager must not be null");
      Contract.Assert(tuneMgr != null, "ManualTuningManager must not be null");
      Contract.Assert(stateMgr != null, "StateManager must not be null");

      this.profileManager = profileMgr;
      this.tuningManager = tuneMgr;
      this.stateManager = stateMgr;

      IUiPlatformDetect detailsHelper = IoC.Resolve<IUiPlatformDetect>();
      // Both the platform check and the registry flag must be true for the feature to count as
      // available.
      if (detailsHelper.IsMidnightCanyonSupported == true)
      { 
        if (reg.EnableMidnightCanyon == true)
        {
          midnightCanyonAvailable = true;
        }
      }

      navigationViewModel = IoC.Resolve<INavigationViewModel>();
      operationNotifier = IoC.Resolve<IOperationNotifier>();

      // Listen to the events from SDK                       
      appProfileLibrary.OnActiveProcessChanged += this.UpdateActiveProcessProfile;
      appProfileLibrary.OnPowerSourceChanged += this.UpdatePowerSource;
      appProfileLibrary.OnAppProfilePairingRunningChanged += this.AppProfileLibrary_OnAppProfilePairingRunningChanged;
      appProfileLibrary.OnHotkeyApplyStart += this.OnHotkeyApplyStart;
      appProfileLibrary.OnHotkeyApplyFinish += this.OnHotkeyApplyFinish;

      // Called after the SDK subscriptions, so events raised while resuming a saved mode reach the
      // handlers above.
      this.Initialize();
    }

    private void AppProfileLibrary_OnAppProfilePairingRunningChanged(bool appRunning)
    {
      this.MidnightCanyonRunning = appRunning;

      OnAppProfilePairingRunningChanged?.Invoke();
    }

    /// <summary>
    /// The finalizer takes the non-disposing path, so Stop and the navigation change do not run on
    /// the finalizer thread.
    /// </summary>
    ~MidnightCanyonManager()
    {
      this.Dispose(false);
    }

    /// <summary>
    ///   Gets a flag indicating if Midnight Canyon is available on the current platform.
    /// </summary>
    public bool MidnightCanyonAvailable
    {
      get { return midnightCanyonAvailable; }
      set
      {
        midnightCanyonAvailable = value;

        if (OnMidnightCanyonSupportChanged != null)
        {
          OnMidnightCanyonSupportChanged();
        }
      }
    }

    public bool MidnightCanyonRunning { get; set; }

    public bool BatteryOptionAvailable { get; private set; }

    public bool BatteryCritical { get; set; }

    /// <summary>
    /// Dictionary of list of running processes. 
    /// Key: process name string. Value: application process name string
    /// </summary>
    public IDictionary<string, string> ProcessList { get; private set; }    

    /// <summary>
    /// Dictionary of list of available profiles for selected settings. 
    /// Key: Profile ID string. Value: Profile Name string.
    /// </summary>
    public IDictionary<string, string> ProfileList { get; private set; }


    /// <summary>
    /// A fraction, so 0.2 means 20 percent.
    /// </summary>
    private const decimal MinBatteryPercentage = 0.2M;

    /// <summary>
    /// Get the registry value and returns if the user has opted for the battery monitor or not. 
    /// </summary>	
    public bool BatteryMonitorOpt
    {
      get
      {
        bool retValue = false;
        try
        {
          var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService");
          if (key != null)
          {
            string battOptstring = key.GetValue("BatteryOpt") as string;

            // The stored string "0" means opted in. Any other value, a missing key or a read error
            // gives false.
            if (battOptstring == "0")
            {
              retValue = true;
            }
          }
        }
        catch
        {
          retValue = false;
        }
        return retValue;
      }

      set
      {
        // This setter only switches the SDK's battery watch on or off. It writes nothing, so the
        // getter's registry value is unaffected.
        if (value == true)
        {
          appProfileLibrary.EnableBatteryLevelWatch();
        }
        else
        {
          appProfileLibrary.DisableBatteryLevelWatch();
        }

      }
    }

    /// <summary>
    /// Get the registry value for Lifetime Percent ( Battery ) and returns the value.
    /// The Default value set is 0.2. 
    /// </summary>	
    public string PercentageValue
    {
      get
      {
        string defaultValue;
        try
        {
          var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService");
          if (key != null)
          {
            // The stored string is returned as is, and callers parse it as a fraction.
            string Percentvalue = key.GetValue("PercentageValue") as string;
            if (Percentvalue != null)
              return Percentvalue;
          }
        }
        finally
        {
          //If no value is available the default value is set. 
          defaultValue = Convert.ToString(MinBatteryPercentage, CultureInfo.InvariantCulture);
        }
        return defaultValue;
      }
      set
      {
        try
        {
          RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\XTUService", true);
          if (key == null)
          {
            // CreateSubKey returns a writable key, which SetValue needs.
            key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\XTUService");
          }
          key.SetValue("PercentageValue", value);
          key.Close();
        }
        catch
        {
          // Any failure to open or write the key is only logged, so the old value stays in place.
          Log.LogError("Exception thrown while setting Percentage Value.");
        }
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Intialization of variables and starting midnightcanyon support. 
    /// </summary>    
    public void Initialize()
    {
      Log.LogImportant("Initializing App Profile Pairing Manager");
      // App Profile Pairing is not running yet, starts after user confirms to do so.
      this.MidnightCanyonRunning = false;

      // Check if this is a laptop
      this.BatteryOptionAvailable = this.DoesBatteryExist();

      // INITIALIZE SDK
      appProfileLibrary.Initialize();
      appProfileLibrary.OnAppProcessProfileListChanged += this.AppProfileLibrary_OnAppProcessProfileListChanged;

      // Register callbacks for profile manager
      profileManager.OnProfileImported += this.OnProfileImported;
      profileManager.OnProfilesChanged += this.OnProfilesListChanged;
      profileManager.OnProfileRenamed += this.OnProfileRenamed;

      // Get a list of profiles
      this.ProfileList = profileManager.GetProfiles().ToDictionary(
          p => p.ProfileId,
          p => p.ProfileName);

      // Create a list of running processes and its application's name
      this.ProcessList = new Dictionary<string, string>();

      // GetBoolState is compared with true, so a missing or unreadable state counts as off.
      bool appPairingSetting =  stateManager.GetBoolState(StateKey) == true;
      bool hotkeyPairingSetting = stateManager.GetBoolState(HotkeyPairingStateKey) == true;

      // If both modes are saved as on, both saved flags are cleared and neither mode starts this
      // session.
      if (appPairingSetting && hotkeyPairingSetting)
      {
        Log.LogWarning("Both APP and Hotkeys enabled in user state. This is not possible. APP will be enabled.");

        stateManager.UpdateState(StateKey, false);
        stateManager.UpdateState(HotkeyPairingStateKey, false);
        appPairingSetting = false;
        hotkeyPairingSetting = false;
      }

      if (appPairingSetting)
      {
        this.MidnightCanyonRunning = true;
        this.Start();
      }
      else if (hotkeyPairingSetting)
      {
        this.StartHotkeyPairing();
      }

      // Polls every 500 ms for the life of the process. Each pass raises either OnPowerOnline or
      // OnBatteryMonitorOpt, so subscribers are called twice a second.
      this.batteryMonitorThread = new Thread(new ThreadStart(() =>
      {

        IPowerWatcher powerWatcher = IoC.Resolve<IPowerWatcher>();
        while (true)
        {
          // Overwrites whatever UpdatePowerSource last set, so the polled line status wins within
          // half a second.
          this.OnPowerSource = powerWatcher.PowerLineStatus == BravaRex.Common.ProcessWatcher.PowerLineStatus.Online;
          if (this.OnPowerSource && this.OnPowerOnline != null)
          {
            OnPowerOnline();
          }
          else
          {
            // Critical means the level is at or below the stored threshold, not strictly below it.
            this.BatteryCritical = !CheckBatteryPercentage();
            if (this.OnBatteryMonitorOpt != null)
            {
              OnBatteryMonitorOpt();
            }
          }
          Thread.Sleep(500);
        }
      }))
      {
        // A background thread, so this endless loop does not keep the application alive at exit.
        IsBackground = true
      };

      // Without a battery the thread is built but never started, and neither battery event is
      // raised.
      if (this.BatteryOptionAvailable == true)
        batteryMonitorThread.Start();
    }

    private void OnProfileRenamed(string oldName, string newName)
    {
      // lets update the processes running the a new name of the profile
      var processProfiles = this.GetProcessProfileList();
      foreach (ProcessProfilePair processProfile in processProfiles)
      {
        bool changed = false;
        string newAC = processProfile.ACProfileName;
        string newBattery = processProfile.BatteryProfileName;

        if (processProfile.ACProfileName.Equals(oldName))
        {
          newAC = newName;
          changed = true;
        }
        if (processProfile.BatteryProfileName.Equals(oldName))
        {
          newBattery = newName;
          changed = true;
        }

        if (changed)
        {
          this.UpdateProfilePaired(processProfile.ProcessName, newAC, newBattery);
        }
      }

      // and lets also update the hotkeys in tray
      bool changedPairList = false;
      // The list is copied first because the loop removes and re-registers pairs in the same
      // library collection.
      foreach (var pair in appProfileLibrary.HotkeyPairs.ToList())
      {
        if (pair.Value == oldName)
        {
          // Remove this pair and register new pair for the same 
          appProfileLibrary.RemoveHotkeyPairing(oldName);
          appProfileLibrary.RegisterHotkeyPairing(pair.Key, newName);
          changedPairList = true;
        }
      }

      if (changedPairList)
      {
        this.OnHotkeyPairingListChanged?.Invoke();
      }
    }

    #region APP support Events
    /// <summary>
    /// Callback when the APP process/profile list is updated
    /// </summary>
    private void AppProfileLibrary_OnAppProcessProfileListChanged()
    {
      if (this.OnProcessProfileListChanged != null)
      {
        OnProcessProfileListChanged();
      }
      return;
    }
    
    /// <summary>
    /// Get the process/Profile pair list. 
    /// </summary>
    /// <returns>List<ProcessProfileId>Process profile pair list</returns>
    public IList<ProcessProfilePair> GetProcessProfileList()
    {
      return appProfileLibrary.GetProcessProfilePairs();
    }


    /// <summary>
    /// This function call can be used to start AppTune. 
    /// </summary>
    public void Start()
    {
      // The state is saved before starting, so the mode resumes next session even if the start
      // fails.
      stateManager.UpdateState(MidnightCanyonManager.StateKey, true);
      appProfileLibrary.Start();
      this.MidnightCanyonRunning = true;
    }

    /// <summary>
    /// This function call can be used to stop AppTune. When exit is called services are told
    /// to stop to allow for a more gracefull exit of XTU. 
    /// </summary>
    /// <param name="manualTrigger">bool manualTrigger, true if the buttons are 
    /// responsible for the call</param>
    public void Stop( bool manualTrigger = false )
    {
      // Navigation goes back to manual tuning on the stop  
      navigationViewModel.SetNavigationMode(NavigationMode.All);

      appProfileLibrary.Stop(manualTrigger);

      // Only a user-triggered stop clears the saved state. Other stops, such as Dispose, leave app
      // pairing to resume at the next launch.
      if (manualTrigger)
      {      
        stateManager.UpdateState(MidnightCanyonManager.StateKey, false);
      }
      this.MidnightCanyonRunning = false;
    }

    /// <summary>
    /// Refresh the application list (processes) by 
    /// 1. clear the list.
    /// 2.Get a list of running processes by checking the Main window Title and store. 
    /// </summary>
    /// <returns>Returns the list of processes running on system. that doesn't have profile associated already. </returns>
    public IEnumerable<string> RefreshApplicationList()
    {
      this.ProcessList.Clear();
      try
      {
        Process[] Procs = Process.GetProcesses();
        foreach (Process p in Procs)
        {
          //buid procname with .exe since that is an optimization embedded in the code,
          //GetProcessProfilePairs should add .exe but it does not. 
          string procName = p.ProcessName + ".exe";

          // Only run this part if the process/profile pair doesn't exist, otherwise we'll have duplicated entries. 
          if (!this.GetProcessProfileList().Contains(p => p.ProcessName.Equals(procName, StringComparison.InvariantCultureIgnoreCase)))
          {
            string windowTitle = p.MainWindowTitle;

            // Only processes with a main window title are listed. If several processes share a
            // name, the first one seen is kept.
            if ( string.IsNullOrEmpty(windowTitle) == false &&
              string.IsNullOrEmpty(procName) == false &&
              this.ProcessList.ContainsKey(procName) == false )
            {
              // Get only the application name. 
              windowTitle = windowTitle.Split('-').LastOrDefault().Trim();

              // Do not add "XTU" to the list
              if (windowTitle.Equals(
                FileSystemCommon.XtuApplicationName,
                StringComparison.InvariantCultureIgnoreCase) == false)
              {
                this.ProcessList.Add(procName, windowTitle);
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        // On any error the list is returned as far as it was filled.
        Log.LogError(e + "Exception thrown while loading list of running processes");
      }
      return this.ProcessList.Values;
    }

    /// <summary>
    /// Get the process name for the corresponding App name. This ProcessList is populated from the 
    /// RefreshApplicationList.                 
    /// </summary>   
    /// <param name="appName">application name of the process</param>
    /// <returns>The process name corresponding to the application name</returns>
    public string GetProcessName(string appName)
    {
      var processPair = this.ProcessList.FirstOrDefault(
        p => p.Value.Equals(appName, StringComparison.InvariantCultureIgnoreCase));
      // When nothing matches, FirstOrDefault returns a default pair whose Key is null, and an
      // empty string is returned.
      if (processPair.Key != null)
      {
        return processPair.Key;
      }
      return string.Empty;
    }

    /// <summary>
    /// Function to verify if a process already exists in the a/p setting. 
    /// </summary>
    /// <param name="processName">Process Name to verify for existance</param>
    /// <returns>true, if process is already in a/p setting</returns>
    public bool DoesProcessExist(string processName)
    {
      ProcessProfilePair processExist = appProfileLibrary.GetProcessProfilePairs().FirstOrDefault(
        p => p.ProcessName.Equals(processName, StringComparison.InvariantCultureIgnoreCase));
      if (processExist != null)
      {
        return true;
      }
      return false;
    }

   /// <summary>
   /// Checks whether process/profile pairs have been removed.
   /// </summary>
   /// <returns>true, if pairs have been removed</returns>
    public bool HavePairsBeenRemoved()
    {
      return this.appProfileLibrary.HavePairsBeenRemoved();
    }

    /// <summary>
    /// Function provides option to add Process, AC profile, Battery Profile to a/p setting. 
    /// </summary>
    /// <param name="processName">Process Name is required to be a/p setting</param>
    /// <param name="acProfileName">AC profile name provided for the given process</param>
    /// <param name="batteryProfileName">Battery profile name provided for the given process
    /// Battery profile null for AC only profile</param>
    /// <returns>Returns true when addition of process/profile to a/p is success</returns>
    public bool AddProcessProfile(string processName, string acProfileName, string batteryProfileName)
    {
      bool retValue = false;
      // Check for battery option and profile names. However, AC only option will have a battery profile
      // left null. Window is responsible for passing a battery profile id of null. If battery option
      // is available a profile should be in a/p setting and must be non-null. 
      if (string.IsNullOrEmpty(processName) == true || string.IsNullOrEmpty(acProfileName) == true ||
        (BatteryOptionAvailable == true && string.IsNullOrEmpty(batteryProfileName) == true))
      {
        Log.LogError("Process or profile name provided were null or empty. Add process profile failed.");
        return retValue;
      }

      string appName = string.Empty;
      // Falls back to the process name when the process was not found by the last refresh.
      if (ProcessList.TryGetValue(processName, out appName) == false)
      {
        appName = processName;
      }

      retValue = this.appProfileLibrary.AddProcessProfile(processName, acProfileName, batteryProfileName);
      if (retValue == true)
      {
        Log.LogImportant("App-Profile successfully added: " +
            "Process Name-" + processName +
            " AcProfile Name-" + acProfileName +
            " batteryProfile Name-" + batteryProfileName);
      }

      // Remove process from list when added to A/P.
      if (this.ProcessList.ContainsKey(appName))
      {
        this.ProcessList.Remove(appName);
      }
      // Listeners are notified even when the add failed.
      this.OnAppProcessProfileList();
      return retValue;
    }

    /// <summary>
    /// Method allows an existing a/p setting to update a process that has previously 
    /// been added. The process name is used as a key and will be used to determine 
    /// if there is an update to the settings needed. 
    /// </summary>
    /// <param name="processName">
    ///   The name of the process that has been added to the APP setting.
    /// </param>
    ///   <param name="newAcProfileName">The profile that will be for use when plugged in</param>
    /// <param name="newBatteryProfileName">The profile to be used when on battery</param>
    /// <returns>true, if successful</returns>
    public bool UpdateProfilePaired(string processName, string newAcProfileName, string newBatteryProfileName)
    {
      bool retValue = this.appProfileLibrary.UpdateProcessProfile(processName, newAcProfileName, newBatteryProfileName);
      if (retValue == true)
      {
        Log.LogImportant("App-Profile successfully updated: " +
                  "Process Name-" + processName +
                  " AcProfile Name-" + newAcProfileName +
                  " batteryProfile Name-" + newBatteryProfileName);
      }
      this.OnAppProcessProfileList();
      return retValue;
    }

    /// <summary>
    /// Method for enabling or disabling a process profile pair.
    /// </summary>
    /// <param name="processName">
    ///   The name of the process that has been added to the APP setting.
    /// </param>
    /// <param name="enable">
    ///   true to enable the pair, false to disable it.
    /// </param>
    /// <returns>true, if successful</returns>
    public bool EnableProcessProfile(string processName, bool enable)
    {
      bool retValue = this.appProfileLibrary.EnableProcessProfile(processName, enable);
      if(retValue == true)
      {
        Log.LogImportant("App-Profile successfully enabled/disabled: " +
                  "Process Name-" + processName);
      }
      this.OnAppProcessProfileList();
      return retValue;
    }

    /// <summary>
    /// Method for removing a profile
    /// </summary>
    /// <param name="processName">
    ///   The name of the process that will be removed for a/p setting.
    /// </param>
    /// <returns>
    ///   true, if successful
    /// </returns>
    public bool RemoveProcessProfile(string processName)
    {
      bool retValue = this.appProfileLibrary.RemoveProcessProfile(processName);
      if (retValue == true)
      {
        Log.LogImportant("App-Profile successfully removed: " +
                  "Process Name-" + processName);
      }
      this.OnAppProcessProfileList();
      return retValue;
    }
    #endregion
    /// <summary>
    /// Stops App-Profile Pairing if it is running. 
    /// </summary>
    /// <param name="disposing">Parameter that indicates whether managed resources 
    ///   should be released.</param>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Only app pairing is stopped. Hotkey pairing and the battery thread are left as they are.
        if (this.MidnightCanyonRunning)
        {
          this.Stop();
        }
      }
    }

    /// <summary>
    /// Event handler call back for when new profile is imported. 
    /// </summary> 
    private void OnProfileImported()
    {
      if(OnNewProfileImported != null)
      {
        OnNewProfileImported();
      }
    }

    /// <summary>
    /// Event handler called when profiles list changes.
    /// </summary>
    private void OnProfilesListChanged()
    {
      // Refresh the avaialble profiles list
      this.ProfileList = this.profileManager.GetProfiles().ToDictionary(
        p => p.ProfileId,
        p => p.ProfileName);

      bool valuesChanged = false;
      foreach (ProcessProfilePair processProfile in this.appProfileLibrary.GetProcessProfilePairs())
      {
        // We only want to take action if one of the profiles in this pairing now
        // no longer exists. 
        bool needChange = false;

        // Set both AC and Battery profile names to keywords. This will let us know if
        // something doesn't exist and needs to be reset.
        string acProfId = string.Empty;
        string batProfId = string.Empty;

        // A side already on the baseline keeps an empty string, and that empty string is what gets
        // passed to the update.
        if (processProfile.ACProfileId.Equals(BaselineProfileName) == false)
        {
          // The lookup is by profile id. A missing id leaves the value null, and the fallbacks
          // below handle that.
          this.ProfileList.TryGetValue(processProfile.ACProfileId, out acProfId);
          // Set for every side not on the baseline, so every such pair is rewritten even when its
          // profile still exists.
          needChange = true;
          if (string.IsNullOrEmpty(acProfId) == true)
          {
            // Make sure it didn't just get renamed
            if (this.ProfileList.Any(
              profileIdNamePair => profileIdNamePair.Value.Equals(processProfile.ACProfileName)) == true)
            {
              // A profile with the same name still exists, so the pair is kept by name instead of
              // being reset.
              acProfId = processProfile.ACProfileName;
            }
            else
            {
              // Just set to baseline
              acProfId = BaselineProfileName;
            }
          }
        }

        if (processProfile.BatteryProfileId.Equals(BaselineProfileName) == false)
        {
          this.ProfileList.TryGetValue(processProfile.BatteryProfileId, out batProfId);
          needChange = true;
          if (string.IsNullOrEmpty(batProfId) == true)
          {

            // Make sure it didn't just get renamed
            if (this.ProfileList.Any(
              profileIdNamePair => profileIdNamePair.Value.Equals(processProfile.BatteryProfileName)) == true)
            {
              batProfId = processProfile.BatteryProfileName;
            }
            else
            {
              // Just set to baseline
              batProfId = BaselineProfileName;
            }
          }
        }

        if (needChange == true)
        {
          valuesChanged = true;
          // The SDK's return value is ignored, so valuesChanged is set whether or not the update
          // took.
          this.appProfileLibrary.UpdateProcessProfile(processProfile.ProcessName, acProfId, batProfId);
        }
      }

      // Notify of changes to process profiles if needed
      if (valuesChanged == true)
      {
        this.OnAppProcessProfileList();
      }

      if (OnProfileListChanged != null)
      {
        OnProfileListChanged();
      }
      return;
    }


    /// <summary>
    /// Raises the process/profile list changed event. 
    /// </summary>
    private void OnAppProcessProfileList()
    {
      if (this.OnProcessProfileListChanged != null)
      {
        OnProcessProfileListChanged();
      }
    }

    #region OverclockingSDKAppProfile event handlers
    /// <summary>
    /// Hook for SDK's event. 
    /// </summary>
    /// <param name="processName">updating the process name to be used by call back in the UI</param>
    private void UpdateActiveProcessProfile(string processName)
    {
      this.OnActiveProcessChanged(processName);
    }

    //Hook for SDK's event. 
    /// <param name="bAcPower">for identify the power source case</param>
    private void UpdatePowerSource(bool bAcPower)
    {
      this.OnPowerSource = bAcPower;
    }
    #endregion

    /// <summary>
    /// Method to check to see if the current system has a battery
    /// </summary>
    /// <returns>true if the system has Battery</returns>
    private bool DoesBatteryExist()
    {
      try
      {
        // Win32_Battery is checked first and Win32_PortableBattery second. Any WMI error is logged
        // and treated as having no battery.
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Battery"))
        {
          if (searcher.Get().Count > 0)
          {
            return true;
          }
        }

        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PortableBattery"))
        {
          if (searcher.Get().Count > 0)
          {
            return true;
          }
        }
      }
      catch (Exception e)
      {
        Log.LogError(e + "Failed to determine if system has a battery device.");
      }

      return false;
    }

    /// <summary>
    /// Verify if the user should be warned for HH tuning operation.
    /// </summary>
    /// <returns>true if the prompt is suppressed or the user agreed to continue</returns>
    public bool CheckHotkeyProfilePairLegalWarning()
    {
      if (this.IsHotkeyProfilePairLegalPromptSuppressed == true)
      {
        return true;
      }

      bool agreed = false;

      // A modal dialog, so this must run on the UI thread.
      HotkeyProfilePairLegalWindow dlg = new HotkeyProfilePairLegalWindow()
      {
        Owner = System.Windows.Application.Current.MainWindow
      };
      dlg.ShowDialog();

      if (dlg.Continue)
      {
        // Agreeing stores the suppression, so the dialog is not shown again. Closing it without
        // continuing returns false and the dialog appears next time.
        this.IsHotkeyProfilePairLegalPromptSuppressed = agreed = true;
      }

      // if the user said ok or has disabled the prompt, return that its ok to tune
      return agreed;
    }

    /// <summary>
    /// Checks the current battery level against the saved threshold.
    /// </summary>
    /// <returns>true when battery percentage is greater than registry saved value.</returns>
    private bool CheckBatteryPercentage()
    {
      return (SystemInformation.PowerStatus.BatteryLifePercent > 
        Convert.ToDouble(this.PercentageValue, CultureInfo.InvariantCulture));
    }

    public void StopHotkeyPairing()
    {
      // A false return means tuning operations were still in progress. The saved flag stays on,
      // and the user is told to try again.
      if (appProfileLibrary.StopHotkeyPairing() == true)
      {
        stateManager.UpdateState(HotkeyPairingStateKey, false);
      }
      else
      {
        IInputManager inputMgr = IoC.Resolve<IInputManager>();
        IMessageBox messageBox = IoC.Resolve<IMessageBox>();

        inputMgr.MessageBoxOk(
          messageBox, 
          "Paired Hotkeys and Profiles",
          "Could not turn off Hotkey-Profile Pairing while tuning operations were still in process. Please try again.",
          "OK");
      }


    }

    public void StartHotkeyPairing()
    {
      // The saved flag is written before the SDK start, whatever the start does.
      stateManager.UpdateState(HotkeyPairingStateKey, true);
      appProfileLibrary.StartHotkeyPairing();
    }

    private void OnHotkeyApplyStart(string profileName)
    {
      this.operationNotifier.StartOperation(TuningOperation.HotkeysProfilePairing, profileName);
    }

    private void OnHotkeyApplyFinish(bool success)
    {
      this.operationNotifier.FinishOperation(success);
    }

    public bool IsHotkeyPairingRunning
    {
      get { return this.appProfileLibrary.IsHotkeyPairingRunning; }
    }

  }
}
