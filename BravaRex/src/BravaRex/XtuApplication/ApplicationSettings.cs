/*
 * Keeps the application options as strings in a file-based store keyed by property name, with
 * defaults for restore-on-boot, ISO enabled and ISO type. Booleans are parsed on each read and
 * fall back to false. Every setter writes through the store and then raises NotifyPropertyChanged
 * with the key, which ApplicationPersistenceDevice uses to clear its saved values.
 */
using BravaRex.Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace BravaRex.XtuApplication
{
    public class ApplicationSettings : IApplicationSettings
    {
        private const string STORAGE_FILENAME = "xtu.application.settings";
        private ISavedSettings _savedSettings;

        private string _shouldRestoreOnBoot = nameof(ShouldRestoreOnBoot);
        private string _isIsoEnabled = nameof(IsISOEnabled);
        private string _keepVoltageOverridesAdaptive = nameof(KeepVoltageOverridesAdaptive);
        private string _enabledISOType = nameof(EnabledISOType);

        public ApplicationSettings(string settingsFilePath = null)
        {
            // An empty string is treated like null and falls back to the default path in the data
            // directory.
            if (string.IsNullOrEmpty(settingsFilePath))
            {
                settingsFilePath = Path.Combine(FileSystemCommon.XtuDataDirectory, STORAGE_FILENAME);
            }

            var defaultSettings = new Dictionary<string, string>()
            {
                { nameof(ShouldRestoreOnBoot), "true" },
                { nameof(IsISOEnabled), "false" },
                { nameof(EnabledISOType), IsoType.Unknown.ToString() }
            };

            _savedSettings = new FileBasedSettingsStorage(settingsFilePath, defaultSettings);
        }

        public bool ShouldRestoreOnBoot
        {
            get => GetSettingBool(_shouldRestoreOnBoot);
            set => SetSetting(_shouldRestoreOnBoot, value);
        }

        public bool IsISOEnabled
        {
            get => GetSettingBool(_isIsoEnabled);
            set => SetSetting(_isIsoEnabled, value);
        }

        /// <summary>
        /// This key has no default entry, so it reads false until it is first set.
        /// </summary>
        public bool KeepVoltageOverridesAdaptive
        {
            get { return GetSettingBool(_keepVoltageOverridesAdaptive); }
            set { SetSetting(_keepVoltageOverridesAdaptive, value); }
        }

        public IsoType EnabledISOType
        {
            get
            {
                try
                {
                    // The setter stores the enum name via ToString, which Enum.Parse reads back.
                    // An unknown name makes Parse throw, and the catch returns Unknown.
                    if (_savedSettings.GetSetting(_enabledISOType, out string type))
                    {
                        return (IsoType)Enum.Parse(typeof(IsoType), type);
                    }
                    return IsoType.Unknown;
                }
                catch
                {
                    return IsoType.Unknown;
                }
            }
            set => SetSetting(_enabledISOType, value);
        }

        public event Action<string> NotifyPropertyChanged;

        /// <summary>
        /// Returns false both when the key is missing and when the stored text is not "true" or
        /// "false" in any letter case.
        /// </summary>
        private bool GetSettingBool(string name)
        {
            if (_savedSettings.GetSetting(name, out string strSetting))
            {
                if (bool.TryParse(strSetting, out var isEnabled))
                {
                    return isEnabled;
                }
            }

            return false;
        }

        private void SetSetting<T>(string name, T value)
        {
            _savedSettings.UpdateSetting(name, value.ToString());
            // The store is updated before the event fires, so handlers that read the property see
            // the new value. The event fires even when the value did not change.
            NotifyPropertyChanged?.Invoke(name);
        }
    }
}
