/*
 * Holds one tuning profile: its scalar fields plus two child lists of control and hardware
 * settings. ClientTuningProfiles stores these as a profile table and two child tables linked by
 * each setting's ProfileId. Both date properties clamp their values to the range SqlDateTime can
 * represent, so any DateTime assigned can be written to the database. The child lists are created
 * once and exposed without setters, so loaders and callers change them in place. A nested comparer
 * orders control settings by category, then by id.
 */
namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlTypes;


    public class ClientTuningProfile
    {
        List<ControlSetting> controlSettings;
        List<HardwareSetting> hardwareSettings;
        /// <summary>
        /// The default is SqlDateTime.MinValue rather than DateTime.MinValue, because
        /// DateTime.MinValue lies below the smallest value SqlDateTime can hold.
        /// </summary>
        DateTime modifiedDate = (DateTime)SqlDateTime.MinValue;
        DateTime creationDate = (DateTime)SqlDateTime.MinValue;

        public ClientTuningProfile()
        {
            // Creating the lists here means the getters never return null, and the loaders can
            // Clear and AddRange into these same instances.
            this.controlSettings = new List<ControlSetting>();
            this.hardwareSettings = new List<HardwareSetting>();
        }

        public string Name { get; set; }

        public string Score { get; set; }

        public string MaxProcFrequency { get; set; }

        public string MaxEcoreFrequency { get; set; }

        public string BenchmarkVersion { get; set; }

        public string HighestCPUTemperature { get; set; }

        public bool PowerSourceChange { get; set; }

        public bool PowerPlanChange { get; set; }

        public Guid Id { get; set; }

        public int Order { get; set; }

        public bool PreventExport { get; set; }

        public bool OverclockingRestricted { get; set; }

        public bool EngineeringSample { get; set; }

        public DateTime ModifiedDate
        {
            get { return this.modifiedDate; }
            set
            {
                // Out-of-range values are clamped rather than rejected: assigning
                // DateTime.MinValue stores SqlDateTime.MinValue, assigning DateTime.MaxValue
                // stores SqlDateTime.MaxValue, and in-range values pass through unchanged.
                if (value < (DateTime)SqlDateTime.MinValue)
                {
                    value = (DateTime)SqlDateTime.MinValue;
                }

                if (value > (DateTime)SqlDateTime.MaxValue)
                {
                    value = (DateTime)SqlDateTime.MaxValue;
                }

                this.modifiedDate = value;
            }
        }

        public DateTime CreationDate
        {
            get { return this.creationDate; }
            set
            {
                // This uses the same clamping as ModifiedDate, so both dates always stay storable.
                if (value < (DateTime)SqlDateTime.MinValue)
                {
                    value = (DateTime)SqlDateTime.MinValue;
                }

                if (value > (DateTime)SqlDateTime.MaxValue)
                {
                    value = (DateTime)SqlDateTime.MaxValue;
                }

                this.creationDate = value;
            }
        }

        public bool IsUserVisible { get; set; }

        /// <summary>
        /// There is no setter, so replacing the settings means clearing and refilling this list
        /// instance.
        /// </summary>
        public List<ControlSetting> ControlSettings
        {
            get { return this.controlSettings; }
        }

        public List<HardwareSetting> HardwareSettings
        {
            get { return this.hardwareSettings; }
        }

        /// <summary>
        /// A name/value pair with a category and an id, all strings. ProfileId ties it to its
        /// owning profile and is stamped by UpdateProfile just before insertion.
        /// </summary>
        public class HardwareSetting
        {
            public HardwareSetting()
            {
            }

            public HardwareSetting(string name, string value, string category, string id)
            {
                this.Name = name;
                this.Value = value;
                this.Category = category;
                this.Id = id;
            }

            public string Name { get; set; }

            public string Value { get; set; }

            public string Category { get; set; }

            public string Id { get; set; }

            public Guid ProfileId { get; set; }
        }

        /// <summary>
        /// One setting row of a profile. Like HardwareSetting, its ProfileId is overwritten with
        /// the owning profile's Id when the profile is updated.
        /// </summary>
        public class ControlSetting
        {
            public ControlSetting()
            {
            }

            public uint Id { get; set; }

            public string Name { get; set; }

            public string Value { get; set; }

            public string DisplayValue { get; set; }

            public string Units { get; set; }

            public string Min { get; set; }

            public string Max { get; set; }

            public uint TrailLength { get; set; }

            public bool ReadOnly { get; set; }

            public bool Enabled { get; set; }

            public bool RebootRequired { get; set; }

            public string ControlType { get; set; }

            public string Category { get; set; }

            public Guid ProfileId { get; set; }
        }

        public class ControlSettingCategoryComparer : Comparer<ControlSetting>
        {
            public override int Compare(ControlSetting x, ControlSetting y)
            {
                if (x != null && y != null)
                {
                    // Category decides the order first, using string.CompareTo.
                    int compareValue = x.Category.CompareTo(y.Category);
                    if (compareValue == 0)
                    {
                        // Ties within a category fall back to the numeric Id; for example,
                        // settings with Ids 5 and 12 in the same category sort 5 before 12.
                        compareValue = x.Id.CompareTo(y.Id);
                    }

                    return compareValue;
                }
                else
                {
                    // A null on either side throws, so any list sorted with this comparer must
                    // hold no null entries.
                    throw new ArgumentNullException("x");
                }
            }
        }
    }
}
