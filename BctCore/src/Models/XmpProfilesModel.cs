/*
 * Holds the two XMP profiles read from an IXmpDataAccess source, both as a merged list per control
 * and as text for the system dump. Initialize, which Unity calls after construction, fills
 * XmpProfiles by merging profile 1 and profile 2 values by control id; until it runs the list is
 * empty. DumpControls reads the data source again directly and writes each profile as its own
 * table.
 */
using System;
using System.Collections.Generic;
using BctCore.DataStructures;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices.SystemSimulator;

namespace BctCore.Models
{
    /// <summary>
    /// Class to hold the xmp profile model
    /// </summary>
    public class XmpProfilesModel : IXmpProfilesModel
    {
        #region Fields

        /// <summary>
        /// Source of both profiles' values; TryParseGetProfileData and DumpControls read it afresh
        /// on every call.
        /// </summary>
        private IXmpDataAccess xmpAccess;

        /// <summary>
        /// Merged list filled by TryParseGetProfileData and returned as is by XmpProfiles.
        /// </summary>
        private List<XmpControl> profileCollection;

        #endregion

        #region Constructors and Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="XmpProfilesModel"/> class.
        /// </summary>
        public XmpProfilesModel()
          : this(IoC.Resolve<IXmpDataAccess>())
        {
        }

        /// <summary>
        /// Fails the contract check on a null source, so later code uses xmpAccess without null
        /// checks.
        /// </summary>
        public XmpProfilesModel(IXmpDataAccess xmpDataAccess)
        {
            Contract.Assert(xmpDataAccess != null, "xmpDataAccess must not be null.");

            xmpAccess = xmpDataAccess;
            this.profileCollection = new List<XmpControl>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the xmp profiles
        /// </summary>
        public List<XmpControl> XmpProfiles
        {
            get
            {
                return this.profileCollection;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Intialize the current instance.
        /// </summary>
        [Microsoft.Practices.Unity.InjectionMethod]
        public void Initialize()
        {
            try
            {
                this.TryParseGetProfileData();
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception initializing xmp profiles control model.");
            }
        }

        /// <summary>
        /// Dump the controls as a text format
        /// </summary>
        /// <returns>Controls as text</returns>
        public string DumpControls()
        {
            // Writes [XMP.1] and [XMP.2] tables from each value's raw Value and Precision, not the
            // FormattedValue used in the merged list. Unlike TryParseGetProfileData it does not
            // check the profile lists for null, so a null list throws to the caller.
            string data = string.Empty;

            uint profileIndex = 1;
            List<RawXmpInput> inputTables = new List<RawXmpInput>();
            foreach (var item in this.xmpAccess.Profile1Values)
            {
                RawXmpInput inputTable = new RawXmpInput();
                inputTable.Id = item.ControlId;
                inputTable.Precision = item.Precision;
                inputTable.DisplayValue = item.Value;

                inputTables.Add(inputTable);
            }

            data += "[XMP." + profileIndex + "]\r\n";
            data += TableReader<RawXmpInput>.WriteItems(inputTables);

            data += "\r\n";
            profileIndex = 2;
            // The row list is reused for profile 2; clearing it is harmless because WriteItems has
            // already turned profile 1 into text.
            inputTables.Clear();
            foreach (var item in this.xmpAccess.Profile2Values)
            {
                RawXmpInput inputTable = new RawXmpInput();
                inputTable.Id = item.ControlId;
                inputTable.Precision = item.Precision;
                inputTable.DisplayValue = item.Value;

                inputTables.Add(inputTable);
            }

            // The profiles are split by a line holding '@', the same separator the system dump
            // uses between sections.
            data += "@\r\n\r\n";
            data += "[XMP." + profileIndex + "]\r\n";
            data += TableReader<RawXmpInput>.WriteItems(inputTables);

            data += "\r\n";
            return data;
        }

        /// <summary>
        /// Get the profile data, this method could very easily throw an exception. It should be wrapped in a thon.
        /// </summary>
        private void TryParseGetProfileData()
        {
            // Profile 1 entries are added with a zero profile 2 value. Each profile 2 entry then
            // updates the entry with the same id, or is added with a zero profile 1 value.
            // Example: profile 1 {A=10, B=20} and profile 2 {B=25, C=30} give A(10, 0), B(20, 25)
            // and C(0, 30). A throw part way is logged, and the entries added so far stay.
            try
            {
                XmpControl profile;
                // Get profile 1
                if (this.xmpAccess.Profile1Values != null)
                {
                    foreach (XmpControlData control in this.xmpAccess.Profile1Values)
                    {
                        profile = new XmpControl { Id = control.ControlId, Profile1Value = control.FormattedValue, Profile2Value = 0 };
                        this.profileCollection.Add(profile);
                    }
                }

                // Now get profile 2
                if (this.xmpAccess.Profile2Values != null)
                {
                    foreach (XmpControlData control in this.xmpAccess.Profile2Values)
                    {
                        // Find returns the first entry with this id, so only that entry receives
                        // the profile 2 value.
                        XmpControl foundControl = this.profileCollection.Find(c => c.Id == control.ControlId);

                        // We found it, just update the other profile value
                        if (foundControl != null)
                        {
                            foundControl.Profile2Value = control.FormattedValue;
                        }
                        else
                        {
                            // Add the control to the list
                            profile = new XmpControl { Id = control.ControlId, Profile2Value = control.FormattedValue, Profile1Value = 0 };
                            this.profileCollection.Add(profile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception thrown while retrieving profile information for profiles");
            }
        }

        #endregion
    }
}
