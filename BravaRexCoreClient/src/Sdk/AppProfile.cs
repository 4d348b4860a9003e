namespace Intel.Overclocking.SDK.Profile
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using BravaRex.Common;
    using BravaRex.Common.ProcessWatcher;
    using Intel.Overclocking.SDK.Tuning;

    /// <summary>
    /// A program paired with the profiles to apply while it runs, on mains power and on battery.
    /// A side without a profile holds "No Profile Pairing" as its name and id.
    /// </summary>
    public class ProcessProfilePair
    {
        /// <summary>
        /// The program's process name with ".exe".
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// The name the GUI shows for the program: its process name, as the pair is made from it.
        /// </summary>
        public string ApplicationName { get; set; }

        public string ACProfileName { get; set; }

        public string BatteryProfileName { get; set; }

        public string ACProfileId { get; set; }

        public string BatteryProfileId { get; set; }

        public bool Enabled { get; set; }
    }

    /// <summary>
    /// A key with its modifiers, shown as "Ctrl+Alt+F5". Two patterns are equal when both are.
    /// </summary>
    public class HotkeyPattern
    {
        public HotkeyPattern()
        {
        }

        public HotkeyPattern(Key key, ModifierKeys modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public Key Key { get; set; }

        public ModifierKeys Modifiers { get; set; }

        public static bool operator ==(HotkeyPattern x, HotkeyPattern y)
        {
            return ReferenceEquals(x, y) || (!ReferenceEquals(x, null) && x.Equals(y));
        }

        public static bool operator !=(HotkeyPattern x, HotkeyPattern y)
        {
            return !(x == y);
        }

        public override bool Equals(object obj)
        {
            return obj is HotkeyPattern other && other.Key == Key && other.Modifiers == Modifiers;
        }

        public override int GetHashCode()
        {
            return ((int)Modifiers << 16) ^ (int)Key;
        }

        public override string ToString()
        {
            string[] names = { "Ctrl", "Alt", "Shift", "Win" };
            ModifierKeys[] modifiers = { ModifierKeys.Control, ModifierKeys.Alt, ModifierKeys.Shift, ModifierKeys.Windows };
            return string.Join("+", names.Where((n, i) => Modifiers.HasFlag(modifiers[i])).Concat(new[] { Key.ToString() }));
        }
    }

    /// <summary>
    /// Programs and hotkeys paired with profiles. App-profile pairing applies a running paired
    /// program's profile for the power line, when the program starts and when the line changes;
    /// hotkey pairing applies a hotkey's profile when it is pressed.
    /// </summary>
    public interface IAppProfileLibrary
    {
        event Action<string> OnActiveProcessChanged;

        event Action<bool> OnPowerSourceChanged;

        event Action<bool> OnAppProfilePairingRunningChanged;

        event Action OnAppProcessProfileListChanged;

        event Action<string> OnHotkeyApplyStart;

        event Action<bool> OnHotkeyApplyFinish;

        event Action<bool> OnHotkeyPairingRunningChanged;

        event Action OnHotkeyPairingListChanged;

        IEnumerable<KeyValuePair<HotkeyPattern, string>> HotkeyPairs { get; }

        bool IsHotkeyPairingRunning { get; }

        void Initialize();

        void Start();

        /// <summary>
        /// Stops app-profile pairing; whether the user stopped it matters only to the caller.
        /// </summary>
        void Stop(bool manualTrigger);

        IList<ProcessProfilePair> GetProcessProfilePairs();

        /// <summary>
        /// Pairs the program, in place of its pair if it has one; false when the pairs cannot be
        /// kept.
        /// </summary>
        bool AddProcessProfile(string processName, string acProfileName, string batteryProfileName);

        /// <summary>
        /// False when the program has no pair or the pairs cannot be kept.
        /// </summary>
        bool UpdateProcessProfile(string processName, string acProfileName, string batteryProfileName);

        bool EnableProcessProfile(string processName, bool enable);

        bool RemoveProcessProfile(string processName);

        /// <summary>
        /// Whether the pairs file was found unreadable, and so emptied.
        /// </summary>
        bool HavePairsBeenRemoved();

        void EnableBatteryLevelWatch();

        void DisableBatteryLevelWatch();

        void RegisterHotkeyPairing(HotkeyPattern pattern, string profileName);

        void RemoveHotkeyPairing(HotkeyPattern pattern);

        /// <summary>
        /// Removes every hotkey paired with the profile.
        /// </summary>
        void RemoveHotkeyPairing(string profileName);

        void StartHotkeyPairing();

        /// <summary>
        /// False, leaving it running, while a hotkey's profile is being applied.
        /// </summary>
        bool StopHotkeyPairing();
    }

    /// <summary>
    /// The process's one app-profile library. The pairs are kept in AppProfilePairs.xml in the
    /// data folder, read again before each change. Profiles are applied as the GUI applies a
    /// profile: ProfileLibrary.ProposeProfile, then TuningLibrary.ApplyChanges. Processes are
    /// watched by polling, which works everywhere; the power line and hotkeys only on Windows:
    /// elsewhere the line reads Unknown (mains profiles are used) and hotkey pairing does not
    /// start.
    /// </summary>
    public class AppProfileLibrary : IAppProfileLibrary
    {
        private const string NoProfile = "No Profile Pairing";
        private const int PollMilliseconds = 1000;
        private readonly object sync = new object();
        private readonly ProcessStartWatcher processWatcher = new ProcessStartWatcher();
        private readonly HotkeyWatcher hotkeyWatcher = new HotkeyWatcher();
        private readonly IPowerWatcher powerWatcher = new PowerWatcher();
        private PairStore store = new PairStore();
        private List<HotkeyPair> registeredHotkeys = new List<HotkeyPair>();
        private string activeProcess = string.Empty;
        private PowerLineStatus powerLine;
        private bool pairsRemoved;
        private bool applyingHotkey;

        public AppProfileLibrary()
        {
            processWatcher.ProcessStarted += ProcessStarted;
            processWatcher.ProcessStopped += ProcessStopped;
            processWatcher.Polled += PowerLinePolled;
            hotkeyWatcher.HotkeyPressed += HotkeyPressed;
        }

        public static AppProfileLibrary Instance { get; } = new AppProfileLibrary();

        public event Action<string> OnActiveProcessChanged;

        public event Action<bool> OnPowerSourceChanged;

        public event Action<bool> OnAppProfilePairingRunningChanged;

        public event Action OnAppProcessProfileListChanged;

        public event Action<string> OnHotkeyApplyStart;

        public event Action<bool> OnHotkeyApplyFinish;

        public event Action<bool> OnHotkeyPairingRunningChanged;

        public event Action OnHotkeyPairingListChanged;

        /// <summary>
        /// The pairs file; settable so that another folder can be used.
        /// </summary>
        public string PairsFile { get; set; } = Path.Combine(FileSystemCommon.XtuDataDirectory, "AppProfilePairs.xml");

        public IEnumerable<KeyValuePair<HotkeyPattern, string>> HotkeyPairs
        {
            get
            {
                lock (sync)
                {
                    return store.Hotkeys.Select(h => new KeyValuePair<HotkeyPattern, string>(h.Pattern, h.ProfileName)).ToList();
                }
            }
        }

        public bool IsHotkeyPairingRunning { get; private set; }

        /// <summary>
        /// Whether the caller watches the battery level, which it does itself; kept as told.
        /// </summary>
        public bool IsBatteryLevelWatched { get; private set; }

        public void Initialize()
        {
            Change(store => false);
        }

        public void Start()
        {
            powerLine = powerWatcher.PowerLineStatus;
            processWatcher.Start(PollMilliseconds);
            OnAppProfilePairingRunningChanged?.Invoke(true);
        }

        public void Stop(bool manualTrigger)
        {
            processWatcher.Stop();
            activeProcess = string.Empty;
            OnAppProfilePairingRunningChanged?.Invoke(false);
        }

        public IList<ProcessProfilePair> GetProcessProfilePairs()
        {
            lock (sync)
            {
                return store.Pairs.ToList();
            }
        }

        public bool AddProcessProfile(string processName, string acProfileName, string batteryProfileName)
        {
            return Change(store =>
            {
                store.Pairs.RemoveAll(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
                store.Pairs.Add(new ProcessProfilePair { ProcessName = processName, ApplicationName = processName, Enabled = true });
                return Pair(store, processName, acProfileName, batteryProfileName);
            });
        }

        public bool UpdateProcessProfile(string processName, string acProfileName, string batteryProfileName)
        {
            return Change(store => Pair(store, processName, acProfileName, batteryProfileName));
        }

        public bool EnableProcessProfile(string processName, bool enable)
        {
            return Change(store =>
            {
                ProcessProfilePair pair = Find(store, processName);
                if (pair != null)
                {
                    pair.Enabled = enable;
                }

                return pair != null;
            });
        }

        public bool RemoveProcessProfile(string processName)
        {
            return Change(store => store.Pairs.RemoveAll(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)) > 0);
        }

        public bool HavePairsBeenRemoved()
        {
            return pairsRemoved;
        }

        public void EnableBatteryLevelWatch()
        {
            IsBatteryLevelWatched = true;
        }

        public void DisableBatteryLevelWatch()
        {
            IsBatteryLevelWatched = false;
        }

        public void RegisterHotkeyPairing(HotkeyPattern pattern, string profileName)
        {
            ChangeHotkeys(store =>
            {
                store.Hotkeys.RemoveAll(h => h.Pattern == pattern);
                store.Hotkeys.Add(new HotkeyPair { Pattern = pattern, ProfileName = profileName });
                return true;
            });
        }

        public void RemoveHotkeyPairing(HotkeyPattern pattern)
        {
            ChangeHotkeys(store => store.Hotkeys.RemoveAll(h => h.Pattern == pattern) > 0);
        }

        public void RemoveHotkeyPairing(string profileName)
        {
            ChangeHotkeys(store => store.Hotkeys.RemoveAll(h => h.ProfileName == profileName) > 0);
        }

        /// <summary>
        /// Registers the paired hotkeys; with none, or none that the system takes, pairing stays
        /// off.
        /// </summary>
        public void StartHotkeyPairing()
        {
            bool running;
            lock (sync)
            {
                registeredHotkeys = store.Hotkeys.ToList();
                try
                {
                    running = registeredHotkeys.Count > 0 && hotkeyWatcher.Start(registeredHotkeys
                        .Select(h => new KeyValuePair<uint, uint>((uint)h.Pattern.Modifiers, (uint)KeyInterop.VirtualKeyFromKey(h.Pattern.Key))).ToList());
                }
                catch (NotImplementedException e)
                {
                    Log.LogError(e, "Hotkeys cannot be read on this system");
                    running = false;
                }
            }

            SetHotkeyPairingRunning(running);
        }

        public bool StopHotkeyPairing()
        {
            lock (sync)
            {
                if (applyingHotkey)
                {
                    return false;
                }

                hotkeyWatcher.Stop();
            }

            SetHotkeyPairingRunning(false);
            return true;
        }

        private static ProcessProfilePair Find(PairStore store, string processName)
        {
            return store.Pairs.FirstOrDefault(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets the pair's profiles, each with its stored profile's id; a side given no name
        /// (the battery side of a pair for mains power only) has no profile.
        /// </summary>
        private static bool Pair(PairStore store, string processName, string acProfileName, string batteryProfileName)
        {
            ProcessProfilePair pair = Find(store, processName);
            if (pair == null)
            {
                return false;
            }

            pair.ACProfileName = string.IsNullOrEmpty(acProfileName) ? NoProfile : acProfileName;
            pair.BatteryProfileName = string.IsNullOrEmpty(batteryProfileName) ? NoProfile : batteryProfileName;
            pair.ACProfileId = ProfileId(pair.ACProfileName);
            pair.BatteryProfileId = ProfileId(pair.BatteryProfileName);
            return true;
        }

        private static string ProfileId(string profileName)
        {
            return profileName == NoProfile ? profileName : ProfileLibrary.Instance.GetProfile(profileName)?.ProfileId ?? profileName;
        }

        /// <summary>
        /// Reads the pairs file, makes the change and, when it is made, writes the file. An
        /// unreadable file is emptied and the change refused; the lists' listeners are told.
        /// </summary>
        private bool Change(Func<PairStore, bool> change)
        {
            bool removed = false;
            bool changed = false;
            lock (sync)
            {
                try
                {
                    store = File.Exists(PairsFile) ? XmlSerializationHelper.DeserializeFile<PairStore>(PairsFile) : new PairStore();
                }
                catch (InvalidOperationException e)
                {
                    Log.LogError(e, "The app-profile pairs file is not valid; its pairs are removed");
                    pairsRemoved = removed = true;
                    store = new PairStore();
                    XmlSerializationHelper.SerializeToFile(PairsFile, store);
                }

                changed = !removed && change(store);
                if (changed)
                {
                    XmlSerializationHelper.SerializeToFile(PairsFile, store);
                }
            }

            if (removed)
            {
                OnAppProcessProfileListChanged?.Invoke();
                OnHotkeyPairingListChanged?.Invoke();
            }

            return changed;
        }

        /// <summary>
        /// Changes the hotkey pairs and, while pairing runs, registers them anew.
        /// </summary>
        private void ChangeHotkeys(Func<PairStore, bool> change)
        {
            if (Change(change) && IsHotkeyPairingRunning)
            {
                StartHotkeyPairing();
            }
        }

        private void SetHotkeyPairingRunning(bool running)
        {
            if (IsHotkeyPairingRunning != running)
            {
                IsHotkeyPairingRunning = running;
                OnHotkeyPairingRunningChanged?.Invoke(running);
            }
        }

        private void ProcessStarted(string processName)
        {
            ProcessProfilePair pair = GetProcessProfilePairs().FirstOrDefault(p => p.Enabled && string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            if (pair != null)
            {
                activeProcess = pair.ProcessName;
                OnActiveProcessChanged?.Invoke(activeProcess);
                ApplyActivePair();
            }
        }

        private void ProcessStopped(string processName)
        {
            if (string.Equals(processName, activeProcess, StringComparison.OrdinalIgnoreCase))
            {
                activeProcess = string.Empty;
                OnActiveProcessChanged?.Invoke(activeProcess);
            }
        }

        private void PowerLinePolled()
        {
            PowerLineStatus now = powerWatcher.PowerLineStatus;
            if (now != powerLine)
            {
                powerLine = now;
                OnPowerSourceChanged?.Invoke(now != PowerLineStatus.OnBattery);
                ApplyActivePair();
            }
        }

        /// <summary>
        /// Applies the active program's profile for the power line, if it has one.
        /// </summary>
        private void ApplyActivePair()
        {
            ProcessProfilePair pair = GetProcessProfilePairs().FirstOrDefault(p => p.Enabled && p.ProcessName == activeProcess);
            string profileName = pair == null ? null : powerLine == PowerLineStatus.OnBattery ? pair.BatteryProfileName : pair.ACProfileName;
            if (profileName != null && profileName != NoProfile)
            {
                Log.LogImportant("Applying profile {0} for {1}: {2}", profileName, activeProcess, Apply(profileName));
            }
        }

        private void HotkeyPressed(int index)
        {
            string profileName = registeredHotkeys[index].ProfileName;
            lock (sync)
            {
                applyingHotkey = true;
            }

            Task.Run(() =>
            {
                OnHotkeyApplyStart?.Invoke(profileName);
                bool applied = Apply(profileName);
                lock (sync)
                {
                    applyingHotkey = false;
                }

                OnHotkeyApplyFinish?.Invoke(applied);
            });
        }

        private static bool Apply(string profileName)
        {
            if (ProfileLibrary.Instance.GetProfile(profileName) == null)
            {
                Log.LogWarning("The paired profile {0} is not stored", profileName);
                return false;
            }

            return ProfileLibrary.Instance.ProposeProfile(profileName) && TuningLibrary.Instance.ApplyChanges(false);
        }

        /// <summary>
        /// The pairs file's contents.
        /// </summary>
        public class PairStore
        {
            public List<ProcessProfilePair> Pairs { get; set; } = new List<ProcessProfilePair>();

            public List<HotkeyPair> Hotkeys { get; set; } = new List<HotkeyPair>();
        }

        public class HotkeyPair
        {
            public HotkeyPattern Pattern { get; set; }

            public string ProfileName { get; set; }
        }
    }
}
