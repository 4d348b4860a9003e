/*
 * Stores each trend line's saved state (sort order, color, enabled and displayed flags) as
 * TrendState records, building on a settings base class that is given an XML path, a .db path, an
 * inline XSD schema, an embedded initial-settings resource name and a schema version. Two queries
 * walk the TrendState elements under _xmlDocSettingsNode directly: the highest saved sort order
 * and the set of colors already in use. Each Update method reads the stored state through
 * GetState, changes one field and writes the whole record back through UpdateState, keyed by Id.
 * Every public method catches and logs its own exceptions, so callers get 0, an empty or partial
 * set, or null instead of an exception.
 */
using Intel.Overclocking.SDK.Common.Database;
using BravaRex.Common;
using PerfTune.Managers.Interfaces;
using PerfTuneCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;

namespace PerfTune.Managers
{
    public class TrendSettings : SettingsBase<TrendState>, ITrendSettings
    {
        // Initial trend settings file name
        private const string _initialTrendSettings = "IntelOverclockingSDK.Common.Database.InitialTrendSettings.xml";

        // XML Element names
        private const string _trendElementLabel = "TrendState";
        /// <summary>
        /// These element names are used in the queries below and must stay in step with the element
        /// names declared in _xsdMarkup.
        /// </summary>
        private const string _idElementLabel = "Id";
        private const string _sortOrderElementLabel = "SortOrder";
        private const string _colorElementLabel = "Color";
        
        // Database schema version.
        private const string _databaseSchemaVersion = "1.0";

        // Xsd that defines database xml's format. Used to verify the structure of the database xml.
        private const string _xsdMarkup = @"<xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema'>  
           <xsd:element name='SettingsOfTrendState'>
            <xsd:complexType>
             <xsd:sequence>
              <xsd:element name='SettingsList' minOccurs='1' maxOccurs='1'>   
               <xsd:complexType>  
                <xsd:sequence>  
                 <xsd:element name='TrendState' minOccurs='0' maxOccurs='unbounded'>
                  <xsd:complexType>  
                   <xsd:all> 
                    <xsd:element name='Name' minOccurs='0' maxOccurs='1' />
                    <xsd:element name='Color' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='SortOrder' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='IsEnabled' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='Id' minOccurs='1' maxOccurs='1' />
                    <xsd:element name='IsDisplayed' minOccurs='1' maxOccurs='1' />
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
        /// Constructor
        /// </summary>
        public TrendSettings() : base()
        {
            // The .db and .xml stores sit side by side in the XTU data directory and are both
            // handed to InitializeSettings.
            string binPath = Path.Combine(FileSystemCommon.XtuDataDirectory, "SavedTrendSettings.db");
            string xmlPath = Path.Combine(FileSystemCommon.XtuDataDirectory, "SavedTrendSettings.xml");

            try
            {
                // The schema and version are passed along with the paths; the resource name names
                // the initial settings that Reload also loads.
                InitializeSettings(xmlPath, binPath, _xsdMarkup, _initialTrendSettings, _databaseSchemaVersion);
            }
            catch (Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception occurred initializing TrendSettings");
                // On failure the object is still constructed; the query methods guard
                // _xmlDocSettingsNode with ?. and catch-all handlers, so they return their
                // defaults if it was never set.
                return;
            }
        }
        
        /// <summary>
        /// Gets the maximum sort order from persisted data
        /// </summary>
        /// <returns>Max order</returns>
        public int GetMaxSavedSortOrder()
        {
            // Stays 0 when there are no settings, no TrendState elements, or any element fails to
            // parse.
            int result = 0;
            try
            {
                var Nodes = this._xmlDocSettingsNode?.Elements(_trendElementLabel);
                if (Nodes != null)
                {
                    // Duplicate orders collapse in the set, which does not change the maximum:
                    // orders 3, 1, 3 give {1, 3} and a result of 3.
                    HashSet<int> orderSet = new HashSet<int>();
                    foreach (XElement node in Nodes)
                    {
                        // A TrendState without a SortOrder element throws a
                        // NullReferenceException, and a non-numeric value throws a
                        // FormatException; either one abandons the whole loop and the method
                        // returns 0.
                        int order = Convert.ToInt32(node.Element(_sortOrderElementLabel).Value);
                        orderSet.Add(order);
                    }

                    // With no TrendState elements the set is empty and Max throws; the catch logs
                    // it and 0 is returned. TrendManager gives a newly seen monitor this value
                    // plus one, so 3 above yields 4.
                    result = orderSet.Max();
                }
            }
            catch(Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception getting trend max state order");
            }
            
            return result;
        }

        /// <summary>
        /// Gets all saved colors
        /// </summary>
        /// <returns>Color set</returns>
        public HashSet<Color> GetSavedColors()
        {
            // Returned even after an exception, so it then holds the colors read before the
            // failing element.
            HashSet<Color> result = new HashSet<Color>();
            try
            {
                var Nodes = this._xmlDocSettingsNode?.Elements(_trendElementLabel);
                if (Nodes != null)
                {
                    foreach (XElement node in Nodes)
                    {
                        // TrendManager removes these colors from the configured palette to choose
                        // a color for each trend line.
                        result.Add(TrendState.GetColorFromString(node.Element(_colorElementLabel).Value));
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception occurred getting saved colors");
            }

            return result;
        }

        /// <summary>
        /// Gets a trend state object for current trend id
        /// </summary>
        /// <param name="trendId">Trend Id</param>
        /// <returns>Trend state object</returns>
        public TrendState GetState(string trendId)
        {
            TrendState trendState = null;
            string id;
            try
            {
                // A null or empty id skips the lookup and returns null.
                if (!string.IsNullOrEmpty(trendId))
                {
                    // The lookup uses the id returned here, not trendId as passed in.
                    id = ResolveMonitorOrTrendId(_trendElementLabel, _idElementLabel, trendId);
                    trendState = GetSetting(_trendElementLabel, _idElementLabel, id);
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged here; the method still returns null, which
                // TrendManager treats as a trend with no saved state and the Update methods treat
                // as nothing to change.
                Logging.LogError(string.Format("Exception occurred getting trend state for id: {0}. {1}", trendId, e.Message));
            }
            return trendState;
        }

        /// <summary>
        /// Reload settings
        /// </summary>
        public void Reload()
        {
            // TrendManager.RevertToDefaults calls this and then re-reads each trend's state
            // through SetupTrendState to pick up the loaded colors and sort orders.
            this.LoadInitialSettings();
        }
        
        /// <summary>
        /// Updates the Sort order
        /// </summary>
        /// <param name="id">Item Id</param>
        /// <param name="order">Order</param>
        public void UpdateSortOrder(string id, int order)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    // Read-modify-write: the stored record supplies every other field, so only
                    // SortOrder changes when it is written back.
                    TrendState trendState = GetState(id);
                    // A trend with no saved state is left alone here; a record is created only
                    // through UpdateState, as TrendManager does for new monitors.
                    if (trendState != null)
                    {
                        trendState.SortOrder = order;
                        UpdateState(trendState);
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception occurred updating enabled for id: " + id);
            }
        }

        /// <summary>
        /// Updates the Displayed item
        /// </summary>
        /// <param name="id">Item Id</param>
        /// <param name="displayed">Displayed</param>
        public void UpdateDisplayed(string id, bool displayed)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    TrendState trendState = GetState(id);
                    if (trendState != null)
                    {
                        trendState.IsDisplayed = displayed;
                        UpdateState(trendState);
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception occurred updating enabled for id: " + id);
            }
        }

        /// <summary>
        /// Updates the Enabled item
        /// </summary>
        /// <param name="id">Item Id</param>
        /// <param name="enabled">Enabled</param>
        public void UpdateEnabled(string id, bool enabled)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    TrendState trendState = GetState(id);
                    if (trendState != null)
                    {
                        trendState.IsEnabled = enabled;
                        UpdateState(trendState);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception occurred updating enabled for id: " + id);
            }
        }

        /// <summary>
        /// Updates the trend state color
        /// </summary>
        /// <param name="id">Item Id</param>
        /// <param name="color">Color</param>
        public void UpdateColor(string id, Color color)
        {
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    TrendState trendState = GetState(id);
                    if (trendState != null)
                    {
                        // SetColor is used instead of a property, the same way TrendManager builds
                        // new records, and GetColor reads it back in SetupTrendState.
                        trendState.SetColor(color);
                        UpdateState(trendState);
                    }
                }
            }
            catch(Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception occurred updating trend color for id: " + id);
            }
        }

        /// <summary>
        /// Updates the trend state
        /// </summary>
        /// <param name="state">State to update</param>
        public void UpdateState(TrendState state)
        {
            try
            {
                // A null state or a state without an Id is ignored with no log, because the Id is
                // the key for the write.
                if (state != null && !string.IsNullOrEmpty(state.Id))
                {
                    // The record is matched by its Id element inside TrendState elements, the same
                    // labels GetState uses for its lookup.
                    UpdateSettingInXmlDatabase<TrendState>(state, _trendElementLabel, _idElementLabel, state.Id);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Exception thrown while attempting to update trend state: " + e?.ToString());
            }
        }
    }
}
