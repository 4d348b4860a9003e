namespace Intel.Overclocking.SDK.Profile
{
    using System;
    using System.Collections.Generic;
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
    }

    /// <summary>
    /// The process's one profile library. Stored profiles live in the profile database
    /// (ClientTuningProfiles); the default profile and proposals go through TuningLibrary's
    /// connection. Callers' authentication hashes are accepted as they are.
    /// </summary>
    public class ProfileLibrary : IProfileLibrary
    {
        private readonly ClientTuningProfiles profiles = new ClientTuningProfiles();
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

        public List<XtuTuningProfile> GetProfiles()
        {
            return profiles.GetProfiles().Select(ToXtuProfile).ToList();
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
            List<ClientTuningProposal> proposals = GetProfile(name).TuningProfile.ProposedValues
                .Select(item => new ClientTuningProposal { Id = uint.Parse(item.ControlId), Value = item.ProposedValue.Value })
                .ToList();
            return TuningLibrary.Instance.ProposeChange(proposals, out List<ClientTuningProposalResult> delta, out bool reboot, true, false);
        }

        public bool IsReservedProfile(string name)
        {
            return name == GetDefaultProfile().ProfileName;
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
