namespace Intel.Overclocking.SDK.Profile
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.Core.Client;
    using Intel.Overclocking.SDK.Tuning;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Tuning profiles, known by name: the stored ones, and the default profile made from the
    /// controls' default values.
    /// </summary>
    public interface IProfileLibrary
    {
        void Initialize();

        List<XtuTuningProfile> GetProfiles();

        /// <summary>
        /// The stored profile of that name; null when there is none.
        /// </summary>
        XtuTuningProfile GetProfile(string name);

        XtuTuningProfile GetDefaultProfile();

        /// <summary>
        /// Stores a new profile; a name already stored is refused with an ArgumentException.
        /// </summary>
        void AddProfile(XtuTuningProfile profile, string authenticationHash, bool notUsed1, bool notUsed2);

        /// <summary>
        /// Writes the stored profile with the same ProfileId over; nameOnly writes the profile's
        /// own fields (its name among them) but leaves its control and hardware settings.
        /// </summary>
        void UpdateProfile(XtuTuningProfile profile, string authenticationHash, bool nameOnly);

        /// <summary>
        /// Removes the stored profile of that name, if any.
        /// </summary>
        void RemoveProfile(string name);

        /// <summary>
        /// Proposes the stored profile's values to the server.
        /// </summary>
        TuningResult ProposeProfile(string name);

        /// <summary>
        /// True for the default profile's name, which a stored profile cannot take.
        /// </summary>
        bool IsReservedProfile(string name);

        /// <summary>
        /// Stores the profile of a file written by ExportProfile under the file's name, which is
        /// returned, and keeps the resolution of its values that are out of range.
        /// </summary>
        ImportState ImportProfile(string file, out string profileName);

        ExportState ExportProfile(string profileName, string filePath);

        /// <summary>
        /// Writes the default profile, under the given name, to the file.
        /// </summary>
        ExportState ExportDefaultProfile(string profileName, string filePath);

        /// <summary>
        /// Adds to the profile, at its default value, each settable control that is not at its
        /// default and that the profile does not set, so that proposing the profile resets it.
        /// </summary>
        void AddControlsThatAreNotAtDefaultValueToThisProfileAtTheirDefaultValue(XtuTuningProfile profile);

        /// <summary>
        /// The controls of the last import whose values were out of range.
        /// </summary>
        ImportedControlList GetImportedControlList();

        bool IsSqliteProfileDbPresent();

        /// <summary>
        /// Whether the profile store of the XML form that came before the SQLite one is there.
        /// </summary>
        bool IsXmlProfileDbPresent();
    }

    /// <summary>
    /// The process's one profile library. Stored profiles live in the profile database
    /// (ClientTuningProfiles); the default profile and proposals go through TuningLibrary's
    /// connection. Callers' authentication hashes are accepted as they are.
    /// </summary>
    public class ProfileLibrary : IProfileLibrary
    {
        private const string ProfileFileExtension = ".xtu";
        private readonly ClientTuningProfiles profiles = new ClientTuningProfiles();
        private ImportedControlList importedControls = new ImportedControlList();
        private bool initialized;

        public static ProfileLibrary Instance { get; } = new ProfileLibrary();

        public void Initialize()
        {
            lock (profiles)
            {
                if (!initialized)
                {
                    initialized = profiles.Initialize(string.Empty);
                }
            }
        }

        /// <summary>
        /// The default profile, then the stored ones: the GUI lists, proposes and exports the
        /// default profile among the others.
        /// </summary>
        public List<XtuTuningProfile> GetProfiles()
        {
            return new[] { GetDefaultProfile() }.Concat(profiles.GetProfiles().Select(ToXtuProfile)).ToList();
        }

        public XtuTuningProfile GetProfile(string name)
        {
            return GetProfiles().FirstOrDefault(p => p.ProfileName == name);
        }

        public XtuTuningProfile GetDefaultProfile()
        {
            TuningLibrary.Instance.Initialize();
            XtuTuningProfile profile = ToXtuProfile(TuningLibrary.Instance.Connection.GetDefaultProfile());
            profile.IsReadOnly = true;
            return profile;
        }

        public void AddProfile(XtuTuningProfile profile, string authenticationHash, bool notUsed1, bool notUsed2)
        {
            if (GetProfile(profile.ProfileName) != null)
            {
                throw new ArgumentException("A profile named " + profile.ProfileName + " exists already", nameof(profile));
            }

            profiles.CreateProfile(ToClientProfile(profile));
        }

        public void UpdateProfile(XtuTuningProfile profile, string authenticationHash, bool nameOnly)
        {
            if (nameOnly)
            {
                profiles.ShallowUpdate(ToClientProfile(profile));
            }
            else
            {
                profiles.UpdateProfile(ToClientProfile(profile));
            }
        }

        public void RemoveProfile(string name)
        {
            foreach (ClientTuningProfile profile in profiles.GetProfiles().Where(p => p.Name == name))
            {
                profiles.DeleteProfile(profile);
            }
        }

        public TuningResult ProposeProfile(string name)
        {
            return ProposeProfile(GetProfile(name));
        }

        internal static TuningResult ProposeProfile(XtuTuningProfile profile)
        {
            List<ClientTuningProposal> proposals = profile.TuningProfile.ProposedValues
                .Select(item => new ClientTuningProposal { Id = uint.Parse(item.ControlId), Value = item.ProposedValue.Value })
                .ToList();
            return TuningLibrary.Instance.ProposeChange(proposals, out List<ClientTuningProposalResult> delta, out bool reboot, true, false);
        }

        public bool IsReservedProfile(string name)
        {
            return name == GetDefaultProfile().ProfileName;
        }

        /// <summary>
        /// Where the default profile is exported once, for the user to import after tuning.
        /// </summary>
        public static string GetDefaultProfilePath()
        {
            return Path.Combine(FileSystemCommon.XtuDataDirectory, "Defaults" + ProfileFileExtension);
        }

        public ImportState ImportProfile(string file, out string profileName)
        {
            profileName = Path.GetFileNameWithoutExtension(file);
            if (!string.Equals(Path.GetExtension(file), ProfileFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                return ImportState.InvalidFileType;
            }

            XtuTuningProfile profile;
            try
            {
                profile = XmlSerializationHelper.DeserializeFile<XtuTuningProfile>(file);
            }
            catch (InvalidOperationException)
            {
                return ImportState.InvalidFileFormat;
            }

            if (!TuningLibrary.Instance.Initialize())
            {
                return ImportState.NotSupported;
            }

            if (IsReservedProfile(profileName))
            {
                return ImportState.ReservedProfileNameError;
            }

            if (GetProfile(profileName) != null)
            {
                return ImportState.ProfileNameExists;
            }

            importedControls = Resolve(profile, TuningLibrary.Instance.GetAvailableControls());
            profile.ProfileName = profileName;
            AddProfile(profile, string.Empty, false, false);
            return ImportState.Imported;
        }

        public ExportState ExportProfile(string profileName, string filePath)
        {
            XtuTuningProfile profile = GetProfile(profileName);
            return profile == null ? ExportState.ProfileNotFound : Export(profile, filePath);
        }

        public ExportState ExportDefaultProfile(string profileName, string filePath)
        {
            XtuTuningProfile profile = GetDefaultProfile();
            profile.ProfileName = profileName;
            return Export(profile, filePath);
        }

        public void AddControlsThatAreNotAtDefaultValueToThisProfileAtTheirDefaultValue(XtuTuningProfile profile)
        {
            foreach (ClientTuningControl control in TuningLibrary.Instance.GetAvailableControls())
            {
                string id = control.Id.ToString();
                if (!control.ReadOnly && control.ActiveValue != control.DefaultValue && !profile.TuningProfile.ProposedValues.Any(p => p.ControlId == id))
                {
                    profile.TuningProfile.ProposedValues.Add(new TuningItem(id, new TuningValue { Value = control.DefaultValue }, control.Enabled, control.RequiresReboot));
                }
            }
        }

        public ImportedControlList GetImportedControlList()
        {
            return importedControls;
        }

        public bool IsSqliteProfileDbPresent()
        {
            return File.Exists(Path.Combine(FileSystemCommon.XtuDataDirectory, ClientTuningProfiles.ProfilesDbFileName));
        }

        public bool IsXmlProfileDbPresent()
        {
            return File.Exists(Path.Combine(FileSystemCommon.XtuDataDirectory, "Profiles.xml"));
        }

        private static ExportState Export(XtuTuningProfile profile, string filePath)
        {
            try
            {
                XmlSerializationHelper.SerializeToFile(filePath, profile);
                return ExportState.Succeeded;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Log.LogError(e, "The profile could not be written to " + filePath);
                return ExportState.WriteFailed;
            }
        }

        /// <summary>
        /// Each imported value outside its control's supported values, with the nearest end of
        /// them. Values stay in the service's units; the control's possible values are in the
        /// GUI's, as the caller compares them.
        /// </summary>
        private static ImportedControlList Resolve(XtuTuningProfile profile, List<ClientTuningControl> controls)
        {
            ImportedControlList resolved = new ImportedControlList();
            foreach (TuningItem item in profile.TuningProfile.ProposedValues)
            {
                ClientTuningControl control = controls.FirstOrDefault(c => c.Id.ToString() == item.ControlId);
                if (control == null || control.SupportedValues == null || control.SupportedValues.Count == 0)
                {
                    continue;
                }

                decimal min = control.SupportedValues.Min();
                decimal max = control.SupportedValues.Max();
                if (item.ProposedValue.Value < min || item.ProposedValue.Value > max)
                {
                    decimal scale = control.Units == "mV" ? 1000 : 1;
                    resolved.ModifiedImportResolutionItems.Add(new ImportResolutionItem
                    {
                        Control = new TuningControlItem
                        {
                            Id = item.ControlId,
                            Name = control.Name,
                            Units = control.Units,
                            IsEnabled = control.Enabled,
                            IsRebootRequired = control.RequiresReboot,
                            PossibleValues = control.SupportedValues.Select(v => new TuningValue { Value = v / scale }).ToList()
                        },
                        ProposedValue = new TuningValue { Value = item.ProposedValue.Value < min ? min : max }
                    });
                }
            }

            return resolved;
        }

        private static XtuTuningProfile ToXtuProfile(ClientTuningProfile stored)
        {
            XtuTuningProfile profile = new XtuTuningProfile
            {
                ProfileId = stored.Id.ToString(),
                ProfileName = stored.Name,
                DisplayOrder = stored.Order,
                BenchmarkScore = stored.Score,
                BenchmarkVersion = stored.BenchmarkVersion,
                MaxPcoreFrequency = stored.MaxProcFrequency,
                MaxEcoreFrequency = stored.MaxEcoreFrequency,
                HighestCPUTemperature = stored.HighestCPUTemperature,
                IsUserVisible = stored.IsUserVisible,
                PreventExport = stored.PreventExport,
                OverclockingRestricted = stored.OverclockingRestricted,
                EngineeringSample = stored.EngineeringSample,
                PowerSourceChange = stored.PowerSourceChange,
                PowerPlanChange = stored.PowerPlanChange,
                CreationDate = stored.CreationDate,
                ModifiedDate = stored.ModifiedDate
            };
            foreach (ClientTuningProfile.ControlSetting setting in stored.ControlSettings)
            {
                TuningValue value = new TuningValue { Value = decimal.Parse(setting.Value), Display = setting.DisplayValue };
                profile.TuningProfile.ProposedValues.Add(new TuningItem(setting.Id.ToString(), value, setting.Enabled, setting.RebootRequired));
                profile.TuningProfile.RebootRequired |= setting.RebootRequired;
                profile.Controls.Add(new TuningControl
                {
                    Id = setting.Id.ToString(),
                    Name = setting.Name,
                    Category = setting.Category,
                    Units = setting.Units,
                    TrailLength = setting.TrailLength,
                    ProposedValue = value,
                    IsSettable = !setting.ReadOnly,
                    IsEnabled = setting.Enabled,
                    IsRebootRequired = setting.RebootRequired
                });
            }

            profile.Hardware.AddRange(stored.HardwareSettings.Select(h => new SystemHardwareItem { Name = h.Name, Value = h.Value, Category = h.Category, Id = h.Id }));
            return profile;
        }

        /// <summary>
        /// Each proposed value becomes a control setting, described by the profile's control of the
        /// same id when it has one.
        /// </summary>
        private static ClientTuningProfile ToClientProfile(XtuTuningProfile profile)
        {
            Guid.TryParse(profile.ProfileId, out Guid id);
            ClientTuningProfile stored = new ClientTuningProfile
            {
                Id = id,
                Name = profile.ProfileName,
                Order = profile.DisplayOrder,
                Score = profile.BenchmarkScore,
                BenchmarkVersion = profile.BenchmarkVersion,
                MaxProcFrequency = profile.MaxPcoreFrequency,
                MaxEcoreFrequency = profile.MaxEcoreFrequency,
                HighestCPUTemperature = profile.HighestCPUTemperature,
                IsUserVisible = profile.IsUserVisible,
                PreventExport = profile.PreventExport,
                OverclockingRestricted = profile.OverclockingRestricted,
                EngineeringSample = profile.EngineeringSample,
                PowerSourceChange = profile.PowerSourceChange,
                PowerPlanChange = profile.PowerPlanChange,
                CreationDate = profile.CreationDate,
                ModifiedDate = profile.ModifiedDate
            };
            foreach (TuningItem item in profile.TuningProfile.ProposedValues)
            {
                TuningControl control = profile.Controls.FirstOrDefault(c => c.Id == item.ControlId);
                stored.ControlSettings.Add(new ClientTuningProfile.ControlSetting
                {
                    Id = uint.Parse(item.ControlId),
                    Value = item.ProposedValue.Value.ToString(),
                    DisplayValue = item.ProposedValue.Display,
                    Enabled = item.IsEnabled,
                    RebootRequired = item.IsRebootRequired,
                    Name = control?.Name,
                    Category = control?.Category,
                    Units = control?.Units,
                    TrailLength = control?.TrailLength ?? 0,
                    ReadOnly = control != null && !control.IsSettable
                });
            }

            stored.HardwareSettings.AddRange(profile.Hardware.Select(h => new ClientTuningProfile.HardwareSetting(h.Name, h.Value, h.Category, h.Id)));
            return stored;
        }
    }
}
