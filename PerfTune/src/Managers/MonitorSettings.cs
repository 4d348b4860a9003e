/*
 * Keeps each monitor's saved id, visibility and sort order in an XML-backed settings store that
 * the SettingsBase class supplies. The constructor builds the .db and .xml paths under
 * FileSystemCommon.XtuDataDirectory. It hands them to the base class together with the schema, the
 * embedded initial-settings resource name and the schema version. Callers then read one record by
 * id, or write one back by id. Every public method logs and swallows exceptions, so a failed read
 * comes back as null and a failed write as nothing.
 */
using System;
using System.IO;
using Intel.Overclocking.SDK.Common.Database;
using BravaRex.Common;
using PerfTuneCommon.Interfaces;

namespace PerfTune.Managers
{
    // Saved settings for monitors.

    public class MonitorState
    {
        /// <summary>
        /// This is the record key. UpdateMonitorState and GetMonitorState both skip a null or empty
        /// id.
        /// </summary>
        public String Id { get; set; }

        public Boolean Visible { get; set; }

        /// <summary>
        /// MonitoringManager copies this to and from BasicMonitor.SortOrder when it saves or
        /// restores the list order.
        /// </summary>
        public Int32 SortOrder { get; set; }
    }

    public class MonitorSettings : SettingsBase<MonitorState>, IMonitorSettings
    {
        /// <summary>
        /// Resource name passed to InitializeSettings as the initial settings. Reload goes back to
        /// the base class's initial-settings load.
        /// </summary>
        private const String _initialMonitorSettings = "IntelOverclockingSDK.Common.Database.InitialMonitorSettings.xml";
        /// <summary>
        /// Element names used as the record tag and key field in every lookup and update. They
        /// match the MonitorState and Id elements in the schema below.
        /// </summary>
        private const String _monitorElementLabel = "MonitorState";
        private const String _idElementLabel = "Id";        
        /// <summary>
        /// Passed with the schema to InitializeSettings. The schema requires a
        /// databaseSchemaVersion attribute on the root element.
        /// </summary>
        private const String _databaseSchemaVersion = "1.0";

        //This is the schema for the Db
        private const String _xsdMarkup = @"<xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema'>
           <xsd:element name='SettingsOfMonitorState'>
            <xsd:complexType>
             <xsd:sequence>
              <xsd:element name='SettingsList' minOccurs='1' maxOccurs='1'>   
               <xsd:complexType>  
                <xsd:sequence>  
                 <xsd:element name='MonitorState' minOccurs='0' maxOccurs='unbounded'>
                  <xsd:complexType>  
                   <xsd:all> 
                    <xsd:element name='Id' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='Name' minOccurs='0' maxOccurs='1' />
                    <xsd:element name='SortOrder' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='Visible' minOccurs='1' maxOccurs='1' />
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

        public MonitorSettings()
        {
            String databasePath = Path.Combine(FileSystemCommon.XtuDataDirectory, "MonitorSettings.db");
            String xmlPath = Path.Combine(FileSystemCommon.XtuDataDirectory, "MonitorSettings.xml");

            //call to get settings to populate into the database
            try
            {
                // A failure here is only logged, so the object is still constructed and later
                // calls run against whatever state the base class was left in.
                base.InitializeSettings(xmlPath, databasePath, _xsdMarkup, _initialMonitorSettings, _databaseSchemaVersion);
            }
            catch (Exception ex)
            {
                PerfTuneCommon.Logging.LogError(ex + "Exception occurred initializing MonitorSettings");
            }
        }
        
        /// <summary>
        /// Reload/re-create Monitor Settings
        /// </summary>
        public void Reload()
        {
            base.LoadInitialSettings();
        }

        /// <summary>
        /// Update monitor state
        /// </summary>
        /// <param name="monitor"></param>
        public void UpdateMonitorState(MonitorState monitor)
        {
            try
            {
                // A null monitor or an empty Id is ignored without logging, because the Id is the
                // key that picks which record gets replaced.
                if(monitor != null && !String.IsNullOrEmpty(monitor.Id))
                {
                    base.UpdateSettingInXmlDatabase(monitor, _monitorElementLabel, _idElementLabel, monitor.Id);
                }
            }
            catch (Exception ex)
            {
                PerfTuneCommon.Logging.LogError(ex + "Exception updating monitor setting");
            }         
        }

        /// <summary>
        ///  Gets monitor state information from the database
        /// </summary>
        /// <param name="monitorId"></param>
        /// <returns></returns>
        public MonitorState GetMonitorState(String monitorId)
        {
            // Stays null when the id is empty or the lookup throws.
            // MonitoringManager.GetAvailableMonitors therefore treats both cases like a monitor
            // that was never saved.
            MonitorState monitor = null;
            try
            {
                if (!String.IsNullOrEmpty(monitorId))
                {
                    //Resolve Monitor Id because tuning control both monitor and trend and we don't want the trend to show up in the list
                    String resolvedMonitorId = base.ResolveMonitorOrTrendId(_monitorElementLabel, _idElementLabel, monitorId);
                    //select the record from the database
                    monitor = base.GetSetting(_monitorElementLabel, _idElementLabel, resolvedMonitorId);
                }
            }
            catch (Exception ex)
            {
                PerfTuneCommon.Logging.LogError(ex + "Exception occurred retrieving monitor state");
            }

            return monitor;
        }
    }
}
