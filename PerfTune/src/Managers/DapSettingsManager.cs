namespace PerfTune.Managers
{
    using System;
    using System.IO;

    using Intel.Overclocking.SDK.Common.Database;

    using BravaRex.Common;
    using PerfTuneCommon;

    /// <summary>
    /// Provides a way to interact with the DAP Settings
    /// </summary>
    public class DapSettingsManager : SettingsBase<DapState>, IDapSettings
    {
        #region Constants
        /// <summary>
        /// Element name and key field used to find an entry, matching the DapState and Id elements
        /// in the schema below.
        /// </summary>
        private const string _dapElementLabel = "DapState";
        private const string _idElementLabel = "Id";
        /// <summary>
        /// Passed in with the schema, whose root element requires a databaseSchemaVersion
        /// attribute. Each DapState needs Id, Visible and SortOrder exactly once, in any order.
        /// </summary>
        private const string _databaseSchemaVersion = "1.0";
        #endregion

        #region Member Variables
        // Embedded file names
        private const string _initialSettings = "IntelOverclockingSDK.Common.Database.InitialDapSettings.xml";

        // Markup used to validate the XML file
        private const string _xsdMarkup = @"<xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema'> 
           <xsd:element name='SettingsOfDapState'>
            <xsd:complexType>
             <xsd:sequence>
              <xsd:element name='SettingsList' minOccurs='1' maxOccurs='1'>   
               <xsd:complexType>  
                <xsd:sequence>  
                 <xsd:element name='DapState' minOccurs='0' maxOccurs='unbounded'>
                  <xsd:complexType>  
                   <xsd:all> 
                    <xsd:element name='Id' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='Visible' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='SortOrder' minOccurs='1' maxOccurs='1' />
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
        #endregion

        public DapSettingsManager()
        {
            string databasePath = Path.Combine(FileSystemCommon.XtuDataDirectory, "DapSettings.db");
            string xmlPath = Path.Combine(FileSystemCommon.XtuDataDirectory, "DapSettings.xml");

            // Initialize the class by going fetching the initial XML and storing it in our working database
            try
            {
                // Initialize the base class via its special initializer
                InitializeSettings(xmlPath, databasePath, _xsdMarkup, _initialSettings, _databaseSchemaVersion);

            }
            catch (Exception ex)
            {
                // A failed initialization is logged and swallowed, so the instance is still
                // created.
                Logging.LogError(ex?.ToString() + "Exception occurred initialing DapSettingsManager");
            }
        }

        /// <summary>
        /// Discard the current db and reload the initial state
        /// </summary>
        public void Reload()
        {
            LoadInitialSettings();
        }

        /// <summary>
        /// Return the state of a given control id
        /// </summary>
        /// <param name="dapId"></param>
        public DapState GetState(string dapId)
        {
            // A null or empty id skips the lookup. Both that case and a failed lookup return null,
            // which GetSortedItems reads as no stored state.
            DapState returnState = null;
            try
            {
                if (!String.IsNullOrEmpty(dapId))
                {
                    returnState = GetSetting(_dapElementLabel, _idElementLabel, dapId);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex?.ToString() + "Exception occurring in DapSettingsManager::GetState");
            }

            return returnState;
        }

        #region Sorting / Visibility
        /// <summary>
        /// Helper function that toggles visibility
        /// </summary>
        /// <param name="id"></param>
        /// <param name="visible"></param>
        public void UpdateVisibility(string id, bool visible)
        {
            // Only changes an existing entry; an unknown id is ignored and no entry is created.
            if (!String.IsNullOrEmpty(id))
            {
                DapState state = GetState(id);
                if (state != null)
                {
                    state.Visible = visible;
                    UpdateState(state);
                }
            }
        }

        /// <summary>
        /// Helper function that updates sorting order
        /// </summary>
        /// <param name="id"></param>
        /// <param name="order"></param>
        public void UpdateSortOrder(string id, int order)
        {
            // Same rule as UpdateVisibility: unknown ids are ignored.
            if (!String.IsNullOrEmpty(id))
            {
                DapState state = GetState(id);
                if (state != null)
                {
                    state.SortOrder = order;
                    UpdateState(state);
                }
            } 
        }
        #endregion

        /// <summary>
        /// Update the state for a given control
        /// </summary>
        /// <param name="state"></param>
        public void UpdateState(DapState state)
        {
            try
            {
                // States with a null or empty Id are never written. Write failures are logged, not
                // thrown.
                if (state != null && !String.IsNullOrEmpty(state.Id))
                {
                    UpdateSettingInXmlDatabase(state, _dapElementLabel, _idElementLabel, state.Id);
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex?.ToString() + "Exception occurred updating DapSettings state");
            }
        }
    }
}
