namespace Intel.Overclocking.SDK.Common.Database
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// Settings of one kind, kept as XML: a root element SettingsOf{T} carrying its
    /// databaseSchemaVersion, holding a SettingsList with one element per setting, found by the
    /// value of one of its child elements (its key). The initial settings, an XML resource of
    /// this assembly, are written to the XML file; the working settings live in the database
    /// file, in the same form. A database file that is missing, fails the caller's schema or
    /// carries another schema version is replaced by the initial settings.
    /// </summary>
    public abstract class SettingsBase<T>
        where T : class
    {
        /// <summary>
        /// The SettingsList element of the working settings; null until they are loaded.
        /// </summary>
        protected XElement _xmlDocSettingsNode;

        private static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
        private readonly object sync = new object();
        private string xmlPath;
        private string dbPath;
        private string xsdMarkup;
        private string initialResourceName;
        private string schemaVersion;

        protected SettingsBase()
        {
        }

        public void InitializeSettings(string xmlPath, string dbPath, string xsdMarkup, string initialResourceName, string schemaVersion)
        {
            this.xmlPath = xmlPath;
            this.dbPath = dbPath;
            this.xsdMarkup = xsdMarkup;
            this.initialResourceName = initialResourceName;
            this.schemaVersion = schemaVersion;
            XDocument working = File.Exists(dbPath) ? Check(File.ReadAllText(dbPath)) : null;
            if (working == null)
            {
                LoadInitialSettings();
            }
            else
            {
                _xmlDocSettingsNode = working.Root.Element("SettingsList");
            }
        }

        /// <summary>
        /// Replaces the working settings by the initial ones.
        /// </summary>
        public void LoadInitialSettings()
        {
            string initial;
            using (Stream stream = typeof(SettingsBase<T>).Assembly.GetManifestResourceStream(initialResourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                initial = reader.ReadToEnd();
            }

            XDocument working = Check(initial) ?? throw new InvalidDataException(initialResourceName + " does not match its schema");
            lock (sync)
            {
                File.WriteAllText(xmlPath, initial);
                _xmlDocSettingsNode = working.Root.Element("SettingsList");
                Save();
            }
        }

        /// <summary>
        /// The setting whose key element holds the key; null when there is none.
        /// </summary>
        public T GetSetting(string elementLabel, string keyLabel, string key)
        {
            lock (sync)
            {
                XElement setting = Find(elementLabel, keyLabel, key);
                return setting == null ? null : (T)new XmlSerializer(typeof(T)).Deserialize(setting.CreateReader());
            }
        }

        /// <summary>
        /// Writes the item in place of the setting with that key, or adds it, and saves.
        /// </summary>
        public void UpdateSettingInXmlDatabase<TItem>(TItem item, string elementLabel, string keyLabel, string key)
        {
            XDocument written = new XDocument();
            using (XmlWriter writer = written.CreateWriter())
            {
                new XmlSerializer(typeof(TItem)).Serialize(writer, item, NoNamespaces);
            }

            written.Root.Name = elementLabel;
            lock (sync)
            {
                XElement setting = Find(elementLabel, keyLabel, key);
                if (setting == null)
                {
                    _xmlDocSettingsNode.Add(written.Root);
                }
                else
                {
                    setting.ReplaceWith(written.Root);
                }

                Save();
            }
        }

        public void DeleteSettingInXmlDatabase(string elementLabel, string keyLabel, string key)
        {
            lock (sync)
            {
                Find(elementLabel, keyLabel, key)?.Remove();
                Save();
            }
        }

        /// <summary>
        /// The key under which the id is stored, matched without regard to case; the id itself
        /// when none is stored.
        /// </summary>
        public string ResolveMonitorOrTrendId(string elementLabel, string keyLabel, string id)
        {
            lock (sync)
            {
                return _xmlDocSettingsNode.Elements(elementLabel).Select(e => (string)e.Element(keyLabel))
                    .FirstOrDefault(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase)) ?? id;
            }
        }

        private XElement Find(string elementLabel, string keyLabel, string key)
        {
            return _xmlDocSettingsNode.Elements(elementLabel).FirstOrDefault(e => (string)e.Element(keyLabel) == key);
        }

        private void Save()
        {
            _xmlDocSettingsNode.Document.Save(dbPath);
        }

        /// <summary>
        /// The settings read from the text when it matches the schema and the schema version;
        /// otherwise null.
        /// </summary>
        private XDocument Check(string text)
        {
            try
            {
                XDocument document = XDocument.Parse(text);
                XmlSchemaSet schemas = new XmlSchemaSet();
                schemas.Add(string.Empty, XmlReader.Create(new StringReader(xsdMarkup)));
                document.Validate(schemas, null);
                return (string)document.Root.Attribute("databaseSchemaVersion") == schemaVersion ? document : null;
            }
            catch (Exception e) when (e is XmlException || e is XmlSchemaValidationException)
            {
                return null;
            }
        }
    }
}
