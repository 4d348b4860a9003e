namespace XtuMetadata
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using BravaRex.Common;

    /// <summary>
    /// Monitor Metadata class
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "item is not compared")]
    public struct MonitorMetadata
    {
        /// <summary>
        /// Gets or sets Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Units
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets FormatString
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// Gets or sets Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets Monitor Id
        /// </summary>
        public uint MonitorId { get; set; }
    }

    /// <summary>
    /// class to Monitor metadata
    /// </summary>
    public class MonitorMetadataManager
    {
        /// <summary>
        /// Holds the Monitor List
        /// </summary>
        private List<MonitorMetadata> monitors = new List<MonitorMetadata>();

        /// <summary>
        /// Gets all Metadata entries
        /// </summary>
        /// <returns>List of metadata entries</returns>
        public List<MonitorMetadata> GetAllEntries()
        {
            // The live list is returned, so callers share and can change the loaded entries.
            return this.monitors;
        }

        /// <summary>
        /// Try to Get the Monitor Metadata based on the Monitor id
        /// </summary>
        /// <param name="id">Monitor Id</param>
        /// <param name="metadata">Monitor metadata output</param>
        /// <returns>true on success, else false</returns>
        public bool TryGetMonitor(uint id, out MonitorMetadata metadata)
        {
            metadata = new MonitorMetadata();
            // A monitor id that appears more than once is treated as not found instead of letting
            // Single throw.
            if (monitors.Count(p => p.MonitorId == id) == 1)
            {
                metadata = monitors.Single(p => p.MonitorId == id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Initialize the Monitor metadata Manager all the XTU Monitors
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed multiple times")]
        public void Initialize()
        {
            // The monitor data is read from an embedded resource whose name depends on the
            // assembly's default namespace.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("XtuMetadata.MonitorMetadata.xml"))
            {
                using (TextReader fileStream = new StreamReader(stream))
                {
                    XDocument document = XDocument.Load(fileStream);
                    var monitorMetadataNodes = document.Root.Descendants("monitor");

                    foreach (var monitorMetadataNode in monitorMetadataNodes)
                    {
                        MonitorMetadata metadata = new MonitorMetadata();
                        var items = monitorMetadataNode.Descendants("item");
                        // Each monitor needs an item named Name; the other items below are
                        // optional.
                        metadata.Name = items.FirstOrDefault(p => p.Attribute("name").Value == "Name").Value;
                        metadata.Id = monitorMetadataNode.Attribute("id").Value;
                        // 0xffffffff marks a monitor whose monitor_id is absent or does not parse
                        // as a decimal unsigned integer.
                        metadata.MonitorId = 0xffffffff;
                        if (monitorMetadataNode.Attribute("monitor_id") != null)
                        {
                            string id = monitorMetadataNode.Attribute("monitor_id").Value;
                            if (uint.TryParse(id, out uint val))
                            {
                                metadata.MonitorId = val;
                            }
                            else
                            {
                                Log.LogError("Error converting monitor id to int value: " + id);
                            }
                        }

                        // Optional items are only copied when present, so missing ones stay null
                        // here, unlike the knob loader, which uses empty strings.
                        var unitsItem = items.FirstOrDefault(p => p.Attribute("name").Value == "Units");
                        if (unitsItem != null)
                        {
                            metadata.Units = unitsItem.Value;
                        }

                        var formatItem = items.FirstOrDefault(p => p.Attribute("name").Value == "FormatString");
                        if (formatItem != null)
                        {
                            metadata.FormatString = formatItem.Value;
                        }

                        var descriptionItem = items.FirstOrDefault(p => p.Attribute("name").Value == "Description");
                        if (descriptionItem != null)
                        {
                            metadata.Description = descriptionItem.Value;
                        }

                        // Every monitor is added, including those still carrying the 0xffffffff
                        // marker; there is no exclusion step for monitors.
                        this.monitors.Add(metadata);
                    }
                }
            }
        }
    }
}
