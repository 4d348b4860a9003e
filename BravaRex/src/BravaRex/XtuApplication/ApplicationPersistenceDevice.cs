/*
 * Stores tuning values and the core layout in an XML-serialized file tied to the machine's
 * hardware fingerprint. Initialize must run first. It makes sure the file exists, takes the
 * fingerprint from IServiceInformation and calls LoadSettings, which fills the shared
 * _currentSettings and _userTuningCache only when the stored key matches. CommitChanges filters
 * the tuning state and builds active and boot maps. It then lets _ValidateBootValuesBeforeSave
 * correct the reboot-persisted boot values and passes both lists to SavePlatformSettings, which
 * keeps them only while ShouldRestoreOnBoot is true. Turning that setting off, or calling
 * ClearChanges, empties both lists and rewrites the file.
 */
using BravaRex.Common;
using Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BravaRex.XtuApplication
{
    public class ApplicationPersistenceDevice : IApplicationPersistenceDevice
    {
        private string _serviceSettingsFilePath;
        /// <summary>
        /// Fingerprint taken in Initialize and null until then; it is compared against the file on
        /// load and written as the key on every commit.
        /// </summary>
        private string _hardwareKey;
        /// <summary>
        /// Shared state read by the properties below, changed by SetCoresCache, refilled field by
        /// field in LoadSettings and SavePlatformSettings, and serialized whole.
        /// </summary>
        private CommonSetting _currentSettings;
        private IApplicationSettings _applicationSettings;
        /// <summary>
        /// Backs PlatformChanges. After a matching load it is the same list object as
        /// _currentSettings.PlatformInfo. CommitChanges never reassigns it, so PlatformChanges
        /// keeps reporting the loaded values after a commit.
        /// </summary>
        private List<TuningSetting> _userTuningCache = new List<TuningSetting>();

        [InjectionConstructor]
        public ApplicationPersistenceDevice(IApplicationSettings applicationSettings, string serviceSettingsPath = null)
        {
            if (serviceSettingsPath == null)
            {
                _serviceSettingsFilePath = Path.Combine(FileSystemCommon.XtuDataDirectory, "PerformanceSettings.bin");
            }
            else
            {
                _serviceSettingsFilePath = serviceSettingsPath;
            }

            _applicationSettings = applicationSettings;
            // Subscribing here lets a switch of ShouldRestoreOnBoot to false wipe the stored
            // values at once instead of at the next commit.
            _applicationSettings.NotifyPropertyChanged += _applicationSettings_NotifyPropertyChanged;
            // Placeholder whose lists are null; Initialize and LoadSettings replace them with real
            // lists.
            _currentSettings = new CommonSetting();
        }

        private void _applicationSettings_NotifyPropertyChanged(string propertyName)
        {
            if (propertyName == nameof(IApplicationSettings.ShouldRestoreOnBoot))
            {
                // Runs on every set of the property, including setting false again, so the file is
                // rewritten each time. It relies on Initialize having created the lists, because
                // the constructor's placeholder leaves them null.
                if (_applicationSettings.ShouldRestoreOnBoot == false)
                {
                    _currentSettings.PlatformInfo.Clear();
                    _currentSettings.Boot.Clear();
                    SavePlatformSettings(_currentSettings);
                }
            }
        }

        public void Initialize()
        {
            // Create persisted settings file if it doesn't already exist
            FileStream file = new FileStream(_serviceSettingsFilePath, FileMode.OpenOrCreate);
            // Closing at once frees the handle before the serializer opens the path. A newly
            // created empty file makes the load fail or return null, and either way LoadSettings
            // keeps its defaults.
            file.Close();

            // Without the fingerprint there is no key to match against the file, so the method
            // throws instead of loading.
            IServiceInformation serviceInformation = IoC.Resolve<IServiceInformation>();
            if (serviceInformation != null)
            { 
                _hardwareKey = serviceInformation.SystemHardwareFingerprint;

                // These defaults match the ones LoadSettings sets, but the HardwareKey set here
                // survives, so a save before any commit still carries the current key.
                _currentSettings = new CommonSetting()
                {
                    Boot = new List<TuningSetting>(),
                    BootPersistenceEnabled = true,
                    ISOPersistenceEnabled = false,
                    CoreDisableMask = 0ul,
                    HardwareKey = new HardwareKey() { Key = _hardwareKey },
                    PlatformInfo = new List<TuningSetting>(),
                    NumEnabledPerformanceCores = 0,
                    PhysicalCoreToApicId = new XmlSerializableDictionary<int, int>(),
                };

                // Load in persisted settings
                LoadSettings(_hardwareKey);
            }
            else
            {
                throw new Exception("Could not resolve IServiceInformation");
            }
        }

        /// <summary>
        /// Builds a fresh list on each read, so callers get a snapshot that later cache changes
        /// don't affect.
        /// </summary>
        public IEnumerable<TuningProposal> PlatformChanges => _userTuningCache.Select(v => new TuningProposal { ControlId = v.ControlId, ProposedValue = v.Value }).ToList();

        /// <summary>
        /// Reflects the boot values last loaded or saved; CommitChanges reads it as the previous
        /// boot values before overwriting them.
        /// </summary>
        public IEnumerable<TuningProposal> BootValues => _currentSettings.Boot.Select(v => new TuningProposal { ControlId = v.ControlId, ProposedValue = v.Value }).ToList();

        public ulong CoreDisableMask => _currentSettings.CoreDisableMask;

        public IReadOnlyDictionary<int, int> PhysicalCoreIdToApicId => _currentSettings.PhysicalCoreToApicId;

        public int NumEnabledPerformanceCores => _currentSettings.NumEnabledPerformanceCores;

        /// <summary>
        /// Keeps only controls that are not in DoNotPersistTheseControls and that are enabled,
        /// settable, have supported values and need no reboot. It maps each one's AtBoot and Active
        /// values by ControlId. Two controls with the same ControlId make ToDictionary throw
        /// ArgumentException before anything is saved.
        /// </summary>
        public void CommitChanges(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> rebootPersistedControls)
        {
            Contract.Assert(tuningState != null, "tuningState must not be null");
            Log.LogInformation("Comitting Changes to file {0} with hardware key of \"{1}\"", _serviceSettingsFilePath, _hardwareKey);

            // All of the currently active tuning controls
            var ActiveTuningStates = tuningState.Where(c => !DoNotPersistTheseControls.Contains(c.ControlId))
                .Where(c => c.Enabled && c.RebootRequired == false && c.Settable && c.SupportedValues != null).ToList();

            // These will be the boot values
            Dictionary<uint, TuningSetting> currentBootValues = ActiveTuningStates.Select(c => new TuningSetting
            {
                ControlId = c.ControlId,
                Value = c.AtBoot
            }).ToDictionary(x => x.ControlId, x => x);

            // These will be the active values
            Dictionary<uint, TuningSetting> activeValues = ActiveTuningStates.Select(c => new { v = c, active = c.Active }).Select(x => new TuningSetting
            {
                ControlId = x.v.ControlId,
                Value = x.active
            }).ToDictionary(x => x.ControlId, x => x);

            // These will be the previous boot values
            Dictionary<uint, TuningProposal> previousBootValues = BootValues.ToDictionary(x => x.ControlId, x => x);

            // Validate the boot values before saving them
            List<TuningSetting> rebootPersistedVoltages = _ValidateBootValuesBeforeSave(currentBootValues, previousBootValues, activeValues, rebootPersistedControls);

            // Commit the platform settings
            SavePlatformSettings(activeValues.Values.ToList(), _hardwareKey, rebootPersistedVoltages);
        }

        /// <summary>
        /// For each reboot-persisted id found in all three maps, a current boot value equal to the
        /// active value or equal to zero is replaced by the previous boot value. For example,
        /// previous 1.2, boot 1.3 and active 1.3 gives boot 1.2, while boot 1.4 with active 1.3
        /// stays 1.4. Ids missing from any map keep their current boot value.
        /// </summary>
        public static List<TuningSetting> _ValidateBootValuesBeforeSave(Dictionary<uint, TuningSetting> currentBootValues, Dictionary<uint, TuningProposal> previousBootValues, Dictionary<uint, TuningSetting> activeValues, IEnumerable<uint> rebootPersistedControls)
        {
            Log.LogInformation("Validating boot values");

            foreach (var id in rebootPersistedControls)
            {
                if (currentBootValues.TryGetValue(id, out TuningSetting boot) && activeValues.TryGetValue(id, out TuningSetting active) && previousBootValues.TryGetValue(id, out TuningProposal previousBoot))
                {
                    Log.LogInformation($"Validating boot value {ControlIdHelper.ControlIdToString(id)} p:{previousBoot} c:{boot} a:{active}");

                    // decimal.Equals ignores scale, so 0.00m counts as zero here just as 0.0m
                    // does.
                    if (boot.Value.Equals(active.Value) || boot.Value.Equals(0.0m))
                    {
                        // This mutates the TuningSetting object held in currentBootValues, so the
                        // returned list carries the restored value.
                        boot.Value = previousBoot.ProposedValue;
                    }
                }
            }

            // Returns every current boot value, not only the reboot-persisted ones.
            return currentBootValues.Values.ToList();
        }

        /// <summary>
        /// Unlike the commit path, this skips the ShouldRestoreOnBoot check and writes the whole of
        /// _currentSettings, core layout and key included.
        /// </summary>
        public void ClearChanges()
        {
            Log.LogInformation("Application persistence device clearing platform changes database");
            _userTuningCache.Clear();
            _currentSettings.PlatformInfo.Clear();
            _currentSettings.Boot.Clear();
            SavePlatformSettings(_currentSettings);
        }

        /// <summary>
        /// Changes memory only; the file picks these values up at the next save. For example, 16
        /// physical cores of which 8 report GoldenCove give NumEnabledPerformanceCores 8.
        /// </summary>
        public void SetCoresCache(IPlatformCores cores)
        {
            _currentSettings.CoreDisableMask = cores.CoreDisableMask;
            // ToDictionary throws ArgumentException if two cores share a PhysicalCoreIndex.
            _currentSettings.PhysicalCoreToApicId = new XmlSerializableDictionary<int, int>(cores.PhysicalCores.ToDictionary(x => x.PhysicalCoreIndex, x => x.ApicId));
            _currentSettings.NumEnabledPerformanceCores = cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.GoldenCove).Count();
        }

        private void SavePlatformSettings(List<TuningSetting> platformSettings, string hardwareKey, List<TuningSetting> bootValues)
        {
            try
            {
                HardwareKey key = new HardwareKey
                {
                    Key = hardwareKey
                };
                _currentSettings.HardwareKey = key;

                // When restore-on-boot is off, both lists are emptied, but the key and core layout
                // are still written below.
                if (_applicationSettings.ShouldRestoreOnBoot == true)
                {
                    _currentSettings.PlatformInfo = platformSettings.ToList();
                    _currentSettings.Boot = bootValues.ToList();

                    Log.LogInformation("Saving platform settings:");
                    foreach (TuningSetting settingEntry in platformSettings)
                    {
                        Log.LogInformation($"  {ControlIdHelper.ControlIdToControlName(settingEntry.ControlId)} : {settingEntry.Value}");
                    }

                    Log.LogInformation("Saving boot settings:");
                    foreach (TuningSetting bootEntry in bootValues)
                    {
                        Log.LogInformation($"  {ControlIdHelper.ControlIdToControlName(bootEntry.ControlId)} : {bootEntry.Value}");
                    }
                }
                else
                {
                    Log.LogInformation("BootPersistence disabled, saving no settings.");
                    _currentSettings.PlatformInfo = new List<TuningSetting>();
                    _currentSettings.Boot = new List<TuningSetting>();
                }

                SavePlatformSettings(_currentSettings);
            }
            catch (Exception ex)
            {
                // The error is only logged, so CommitChanges returns normally even when saving
                // failed.
                Log.LogError($"{ex}Failed to save platform setting values");
            }
        }

        /// <summary>
        /// Every write of the file goes through this method, and any failure is logged rather than
        /// thrown.
        /// </summary>
        private void SavePlatformSettings(CommonSetting settings)
        {
            try
            {
                SecurityCheck securityCheck = new SecurityCheck();
                // The link check runs before each serialize to this path, and again in
                // LoadSettings before each read.
                securityCheck.RemoveFileIfSymOrHardLink(_serviceSettingsFilePath);

                XmlSerializationHelper.SerializeToFile(_serviceSettingsFilePath, settings);
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to write platform settings to bin file: " + ex.Message);
            }
        }

        /// <summary>
        /// Defaults are set before reading, so a null result, a key mismatch or an exception leaves
        /// these defaults in place.
        /// </summary>
        public void LoadSettings(string hardwareKey)
        {
            // Defaults
            _currentSettings.Boot = new List<TuningSetting>();
            _currentSettings.PlatformInfo = new List<TuningSetting>();
            _currentSettings.CoreDisableMask = 0;
            _currentSettings.PhysicalCoreToApicId = new XmlSerializableDictionary<int, int>();
            _currentSettings.NumEnabledPerformanceCores = 0;

            _currentSettings.BootPersistenceEnabled = true;
            _currentSettings.ISOPersistenceEnabled = false;

            try
            {
                SecurityCheck securityCheck = new SecurityCheck();
                securityCheck.RemoveFileIfSymOrHardLink(_serviceSettingsFilePath);

                CommonSetting commonSetting = XmlSerializationHelper.DeserializeFile<CommonSetting>(_serviceSettingsFilePath);
                if (commonSetting != null)
                {
                    // A file whose HardwareKey is missing throws here, and the catch below keeps
                    // the defaults. On a mismatch the file is left alone until the next save
                    // overwrites it with the current key.
                    if (commonSetting.HardwareKey.Key != hardwareKey)
                    {
                        Log.LogInformation("Unrecognized hardware key in platform setting values: \"{0}\". Current Key is \"{1}\"", commonSetting.HardwareKey.Key, hardwareKey);
                    }
                    else
                    {
                        // These are what we care about
                        _currentSettings.Boot = commonSetting.Boot;
                        _currentSettings.PlatformInfo = commonSetting.PlatformInfo;
                        // Shares the loaded list with PlatformInfo, so ClearChanges clearing the
                        // cache also clears that list.
                        _userTuningCache = commonSetting.PlatformInfo;
                        _currentSettings.CoreDisableMask = commonSetting.CoreDisableMask;
                        _currentSettings.PhysicalCoreToApicId = commonSetting.PhysicalCoreToApicId;
                        _currentSettings.NumEnabledPerformanceCores = commonSetting.NumEnabledPerformanceCores;
                        _currentSettings.BootPersistenceEnabled = commonSetting.BootPersistenceEnabled;
                        _currentSettings.ISOPersistenceEnabled = commonSetting.ISOPersistenceEnabled;
                    }
                }
                else
                {
                    Log.LogError("Failed to load persisted platform setting values.");
                }

                Log.LogInformation("Current platform settings:");
                foreach (TuningSetting item in _currentSettings.PlatformInfo)
                {
                    Log.LogInformation($"  {ControlIdHelper.ControlIdToControlName(item.ControlId)} : {item.Value}");
                }

                Log.LogInformation("Current boot settings:");
                foreach (TuningSetting item in _currentSettings.Boot)
                {
                    Log.LogInformation($"  {ControlIdHelper.ControlIdToControlName(item.ControlId)} : {item.Value}");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to load persisted platform setting values: " + ex.Message);
            }

            Log.LogInformation($"Boot persistence enabled: {_currentSettings.BootPersistenceEnabled}");
        }

        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            Dictionary<uint, decimal> map = new Dictionary<uint, decimal>();

            return map;
        }

        /// <summary>
        /// Static initializers run in textual order, so this field must stay above
        /// DoNotPersistTheseControls, which concatenates it; moved below, it would still be null
        /// there.
        /// </summary>
        static List<uint> xmpMemoryControl = ControlIdHelper.GetXmpControls().ToList();
        /// <summary>
        /// Built once at type load from two fixed ids, the real-time memory controls and the XMP
        /// controls; CommitChanges drops every control listed here.
        /// </summary>
        public static List<uint> DoNotPersistTheseControls = new List<uint>()
            {
                0xD0000005,
                0xD0000006,
            }
            .Concat(ControlIdHelper.RealTimeMemoryControlsList)
            .Concat(xmpMemoryControl)
            .ToList();


        [Serializable]
        [Obfuscation(Exclude = true)]
        public class HardwareKey
        {
            public string Key { get; set; }
        }

        [Serializable]
        [Obfuscation(Exclude = true)]
        public class TuningSetting
        {
            public uint ControlId { get; set; }

            public decimal Value { get; set; }

            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
            public string StringValue
            {
                // Both directions use the current culture, and decimal.Parse throws
                // FormatException on text that is not a number.
                get => Value.ToString();
                set => Value = decimal.Parse(value);
            }
        }

        [Serializable]
        [Obfuscation(Exclude = true)]
        public class CommonSetting
        {
            /// <summary>
            /// Active values from the last commit or load.
            /// </summary>
            public List<TuningSetting> PlatformInfo { get; set; }

            /// <summary>
            /// Boot values from the last commit or load, corrected by
            /// _ValidateBootValuesBeforeSave.
            /// </summary>
            public List<TuningSetting> Boot { get; set; }

            public HardwareKey HardwareKey { get; set; }

            public XmlSerializableDictionary<int, int> PhysicalCoreToApicId { get; set; }

            public int NumEnabledPerformanceCores { get; set; }

            public ulong CoreDisableMask { get; set; }

            public bool BootPersistenceEnabled { get; set; }

            public bool ISOPersistenceEnabled { get; set; }
        }
    }
}
