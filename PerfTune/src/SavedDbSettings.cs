/*
 * Persists UI settings as name/value pairs in an XML-backed store, leaving the storage work to the
 * generic SettingsBase it extends. The constructor points the base at uisettings.xml and
 * uisettings.db in the data directory and passes an XSD that requires one SettingsList of zero or
 * more NameValuePair elements, each with exactly one Name and one Value, plus a
 * databaseSchemaVersion attribute. Reads, updates and deletes find a setting by its Name element.
 * Every public operation catches and logs exceptions instead of letting them escape.
 */
using Intel.Overclocking.SDK.Common.Database;             
using BravaRex.Common.Interfaces;
using BravaRex.Common;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static PerfTuneCommon.Logging;

namespace PerfTune
{

    /// <summary>
    /// Element type of the store; the parameterless constructor and settable properties allow
    /// object-initializer creation, as UpdateSetting uses.
    /// </summary>
    public class NameValuePair
    {
        public NameValuePair() { }
        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SavedDbSettings : Intel.Overclocking.SDK.Common.Database.SettingsBase<NameValuePair>, ISavedSettings
    {
        /// <summary>
        /// Passed to InitializeSettings together with the schema and the version; how it is used is
        /// up to SettingsBase.
        /// </summary>
        private const string _initialUiSettings = "IntelOverclockingSDK.Common.Database.InitialUiSettings.xml";

        // The Name/Value pair label of setting (used to find a setting)
        private const string _nameValuePairElementLabel = "NameValuePair";

        // The Name label of setting (used to find a setting)
        private const string _nameElementLabel = "Name";

        // Setting path
        private const string _regKeyBatteryOpt = "BatteryOpt";

        // Setting path
        private const string _regKeyPercentageValue = "PercentageValue";

        // Database schema version number
        private const string _databaseSchemaVersion = "1.0";


        // Represents the XMLDocument XMLSchema Validation text
        private const string _xsdMarkup =
        @"<xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema'> 
           <xsd:element name='SettingsOfNameValuePair'>
            <xsd:complexType>
             <xsd:sequence>
              <xsd:element name='SettingsList' minOccurs='1' maxOccurs='1'>   
               <xsd:complexType>  
                <xsd:sequence>  
                 <xsd:element name='NameValuePair' minOccurs='0' maxOccurs='unbounded'>
                  <xsd:complexType>  
                   <xsd:all> 
                    <xsd:element name='Name' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='Value' minOccurs='1' maxOccurs='1' />
                   </xsd:all>
                  </xsd:complexType> 
                 </xsd:element>
                </xsd:sequence>
               </xsd:complexType> 
              </xsd:element>  
             </xsd:sequence>
             <xsd:attribute name='databaseSchemaVersion' type='xsd:string' use='required' />
            </xsd:complexType>
           </xsd:element>
          </xsd:schema>";


        /// <summary>
        /// Returns the text of every Name element under the settings node, in document order, as a
        /// new list. If that node is null the result is an empty list, never null; for example,
        /// pairs named A and B yield A, B.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                List<string> allKeys = new List<string>();

                IEnumerable<XElement> allSettings = _xmlDocSettingsNode?            // Null conditional operator:
                    .Descendants(_nameElementLabel);                                // DOM tree -> XML child elements with the 'Name' tag  

                if (allSettings != null)
                {
                    allKeys = allSettings
                    .Select(x => x.Value)                                           // Projection: Selecting data
                    .ToList();
                }

                return allKeys;
            }
        }
                  


        public SavedDbSettings()
        {
            string databaseFile = System.IO.Path.Combine(FileSystemCommon.XtuDataDirectory, "uisettings.db");
            string xmlFile = System.IO.Path.Combine(FileSystemCommon.XtuDataDirectory, "uisettings.xml");

            try
            {
                // A missing XML file marks a first start or an upgrade, so the old registry values
                // are removed only then and later starts skip this step.
                if (!System.IO.File.Exists(xmlFile))
                {
                    // Cleanup the old registry entries used previously and migrate to new db, only do this on first start or upgrade scenario
                    // remove the unused registry entries first
                    const string mozartDataKey = "SOFTWARE\\Intel\\XTUService";

                    // Opened writable so the values can be deleted; a missing key returns null and
                    // the cleanup is skipped.
                    RegistryKey regSubKey = Registry.CurrentUser.OpenSubKey(mozartDataKey, true);

                    if (regSubKey != null)
                    {
                        string[] regValueNames = regSubKey.GetValueNames();

                        // Each value is deleted only if it is present, since
                        // RegistryKey.DeleteValue throws when the value does not exist.
                        if (regValueNames.Any(x => x == _regKeyBatteryOpt))
                        {
                            regSubKey.DeleteValue(_regKeyBatteryOpt);
                        }

                        if (regValueNames.Any(x => x == _regKeyPercentageValue))
                        {
                            regSubKey.DeleteValue(_regKeyPercentageValue);
                        }
                    }
                }

                // Runs after the registry cleanup; if this step or the cleanup throws, the
                // exception is logged and construction still completes.
                base.InitializeSettings(xmlFile, databaseFile, _xsdMarkup, _initialUiSettings, _databaseSchemaVersion);
            }
            catch (Exception ex)
            {
                Log.LogError(ex.ToString() + "Exception occurred initializing");
            }
        }

        // retrieves the value for a key
        // returns true if setting is present
        public bool GetSetting(string name, out string value)
        {
            // Assigned first so the out parameter is set even when the name is missing or the
            // lookup throws; an absent name yields an empty value and false.
            value = "";

            try
            {
                NameValuePair setting = base.GetSetting(_nameValuePairElementLabel, _nameElementLabel, name);
                if (setting != null)
                {
                    value = setting.Value;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.ToString() + "Exception looking up db setting");
            }

            return false;
        }

        public void UpdateSetting(string name, string value)
        {
            try
            {
                // A null or empty name or value is ignored without logging, so an empty string
                // can't be stored through this method; DeleteSetting removes a setting instead.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                {
                    NameValuePair nvp = new NameValuePair { Name = name, Value = value };
                    // The name serves both as the stored Name and as the key the base uses to
                    // locate the element.
                    base.UpdateSettingInXmlDatabase(nvp, _nameValuePairElementLabel, _nameElementLabel, name);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex.ToString() + "Exception updating db setting");
            }
        }

        public void DeleteSetting(string name)
        {
            try
            {
                // A null or empty name is ignored without logging.
                if (!string.IsNullOrEmpty(name))
                {
                    base.DeleteSettingInXmlDatabase(_nameValuePairElementLabel, _nameElementLabel, name);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString() + "Exception when deleting SavedSettings item");
            }
        }

    }
}
