namespace XtuMetadata
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;
    using BravaRex.Common;

    /// <summary>
    /// knob Metadata class
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Item is not compared")]
    public struct KnobMetadata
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
        /// Gets or sets ControlType
        /// </summary>
        public string ControlType { get; set; }

        /// <summary>
        /// Gets or sets ControlId
        /// </summary>
        public uint ControlId { get; set; }

        /// <summary>
        /// Gets or sets category
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets showDisabled
        /// </summary>
        public string ShowDisabled { get; set; }

        /// <summary>
        /// Gets or sets enumMap
        /// </summary>
        public string Enumeration { get; set; }

        /// <summary>
        /// Gets or sets CategoryOrder
        /// </summary>
        public int CategoryOrder { get; set; }

        /// <summary>
        /// Gets or sets Ratio
        /// </summary>
        public string Ratio { get; set; }
    }

    /// <summary>
    /// class to load Metadata from knobmetadata.xml
    /// </summary>
    public class KnobMetadataManager
    {
        /// <summary>
        /// Holds the Knob List
        /// </summary>
        private List<KnobMetadata> knobList = new List<KnobMetadata>();

        /// <summary>
        /// Holds the Knob Exclude List
        /// </summary>       
        private List<uint> knobExcludeList = new List<uint>();

        /// <summary>
        /// Gets the List of all Knobs read from the XML file
        /// </summary>
        /// <returns>List of Knobs present from the XML File</returns>
        public List<KnobMetadata> GetAllEntries()
        {
            // The live list is returned, not a copy, so callers see and can change the loaded
            // entries.
            return this.knobList;
        }

        /// <summary>
        /// Get the metadata for a specific knob based on the ID
        /// </summary>
        /// <param name="id">knob Id</param>
        /// <param name="metadata">knob Metadata to be returned</param>
        /// <returns>true on success, else false</returns>
        public bool TryGetKnob(uint id, out KnobMetadata metadata)
        {
            // The out value starts as a default struct, so a failed lookup yields empty fields and
            // a ControlId of 0.
            metadata = new KnobMetadata();

            // Are we searching for a cooling class
            if ((id & 0xF0000000) == 0xC0000000)
            {
                // An id whose top four bits are 0xC is a cooling class: the low byte is cleared
                // and the lookup matches the class entry, e.g. 0xC0000312 looks up 0xC0000300.
                uint coolingClassMask = id & 0xffffff00;
                if (knobList.Contains(v => v.ControlId == coolingClassMask))
                {
                    metadata = knobList.Single(v => v.ControlId == coolingClassMask);
                    return true;
                }
            }
            else if ((id & 0xFF000000) == 0xB0000000)
            {
                // An XMP id (0xB0 slot profile field) finds the entry of its field, whatever the
                // slot and profile: 0xB0000305 looks up 0xB0000005.
                uint xmpField = id & 0xFF0000FF;
                if (knobList.Count(p => p.ControlId == xmpField) == 1)
                {
                    metadata = knobList.Single(p => p.ControlId == xmpField);
                    return true;
                }
            }
            else
            {
                // Requiring exactly one match makes a duplicated control id report failure here
                // instead of letting Single throw.
                if (knobList.Count(p => p.ControlId == id) == 1)
                {
                    metadata = knobList.Single(p => p.ControlId == id);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Initialize Know Metadata Manager
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed multiple times")]
        public void Initialize()
        {
            // Declared outside the try so the finally block can close it.
            Stream stream = null;

            try
            {
                // The optional exclusion file is looked for in a skin folder beside the executing
                // assembly.
                string skinPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/skin/knobConfig.xml";
                if (File.Exists(skinPath))
                {
                    Log.LogInformation("Found customized skin. Loading knob requests");
                    // This must run before the bundled metadata is parsed, because each knob is
                    // checked against the exclude list as it is read.
                    this.LoadKnobExcludeList(skinPath);
                }

                // The metadata is an embedded resource, so the name must match the assembly's
                // default namespace plus the file name.
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("XtuMetadata.KnobMetadata.xml");
                using (TextReader fileStream = new StreamReader(stream))
                {
                    XDocument document = XDocument.Load(fileStream);
                    // Descendants finds knob elements at any depth, not only direct children of
                    // the root.
                    var knobs = document.Root.Descendants("knob");

                    // Parse Through the list of UI elements and add the knob infromation to a list
                    foreach (var knob in knobs)
                    {
                        // A fresh struct per knob, so fields a knob lacks stay null or zero rather
                        // than carrying over from the previous one.
                        KnobMetadata knobItem = new KnobMetadata();
                        var items = knob.Descendants("item");

                        // Parse through the item nodes to collect and update metadata in UI Objects
                        knobItem.Name = items.FirstOrDefault(p => p.Attribute("name").Value == "Name").Value;
                        knobItem.Id = knob.Attribute("id").Value;
                        // 0xffffffff marks a knob with no control_id or one that does not parse as
                        // an unsigned integer.
                        knobItem.ControlId = 0xffffffff;

                        if (knob.Attribute("control_id") != null)
                        {
                            string id = knob.Attribute("control_id").Value;
                            // Only plain decimal text parses here, so a hex form such as
                            // 0xC0000300 is logged and keeps the 0xffffffff marker.
                            if (uint.TryParse(id, out uint val))
                            {
                                knobItem.ControlId = val;
                            }
                            else
                            {
                                Log.LogError("Error parsing control id: " + id);
                            }
                        }

                        if (knob.Attribute("categoryPath") != null)
                        {
                            knobItem.Category = knob.Attribute("categoryPath").Value;
                        }

                        if (knob.Attribute("showDisabled") != null)
                        {
                            knobItem.ShowDisabled = knob.Attribute("showDisabled").Value;
                        }

                        // Set the categoryOrder
                        // First check the itemList for the entry;
                        var categoryOrder = GetStringFromNode(items, "categoryOrder");
                        // A categoryOrder attribute on the knob overrides the value from its item
                        // list.
                        if (knob.Attribute("categoryOrder") != null)
                        {
                            categoryOrder = knob.Attribute("categoryOrder").Value;
                        }

                        // Missing or non-numeric text leaves CategoryOrder at 0.
                        int order = 0;
                        if (int.TryParse(categoryOrder, out order))
                        {
                            knobItem.CategoryOrder = order;
                        }

                        // Update the knob
                        knobItem.Units = GetStringFromNode(items, "Units");
                        // Absent items become empty strings rather than null through
                        // GetStringFromNode.
                        knobItem.FormatString = GetStringFromNode(items, "FormatString");
                        knobItem.Description = GetStringFromNode(items, "Description");
                        knobItem.ControlType = GetStringFromNode(items, "ControlType");
                        knobItem.Enumeration = GetStringFromNode(items, "Enumeration");
                        knobItem.Ratio = GetStringFromNode(items, "Ratio");

                        // Exclusion matches on ControlId, so knobs that kept the 0xffffffff marker
                        // are kept unless that value is listed.
                        if (!knobExcludeList.Contains(knobItem.ControlId))
                        {
                            // Add the Mapped knobs to the list of knobs
                            this.knobList.Add(knobItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception thrown while attempting to load UI skin");
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Gets string value from node
        /// </summary>
        /// <param name="items">XML node</param>
        /// <param name="name">Name of XML node</param>
        /// <returns>String node value</returns>
        private static string GetStringFromNode(IEnumerable<XElement> items, string name)
        {
            // Each item is expected to carry a name attribute; the first item with a matching name
            // wins if names repeat.
            var element = items.FirstOrDefault(p => p.Attribute("name").Value == name);
            if (element != null)
            {
                return element.Value;
            }

            // An empty string, not null, signals a missing item to callers.
            return string.Empty;
        }

        /// <summary>
        /// Loads the Knlo Exclude List from the XML File Provide
        /// </summary> 
        /// <param name="fileName">Name of XML filename</param>       
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed twice")]
        private void LoadKnobExcludeList(string fileName)
        {
            try
            {
                using (Stream stream = File.Open(fileName, FileMode.Open))
                {
                    using (TextReader file = new StreamReader(stream))
                    {
                        // DTDs are parsed but with no resolver, so external entities and DTD files
                        // are not fetched.
                        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };
                        using (XmlReader reader = XmlReader.Create(file, settings))
                        {
                            var document = XDocument.Load(reader);
                            // Every knobId element at any depth counts as one excluded control id.
                            var excludedKnobs = document.Root.Descendants("knobId");

                            // Parse Through the list of UI elements and add the knob infromation to a list
                            foreach (var excludedKnob in excludedKnobs)
                            {                            
                                // Empty knobId elements are skipped rather than converted.
                                if (!string.IsNullOrEmpty(excludedKnob.Value))
                                {
                                    // Text that is not a decimal unsigned 32-bit number throws
                                    // here, which ends the whole load and keeps only ids already
                                    // added.
                                    uint val = Convert.ToUInt32(excludedKnob.Value);
                                    if (val >= 0)
                                    {
                                        this.knobExcludeList.Add(val);
                                    }
                                }                            
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception thrown while attempting to read knob exclusion list");
            }
        }
    }
}
