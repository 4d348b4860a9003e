/*
 * Turns the local update manifest into typed tuning records and reports on that file.
 * LoadUpdateISOValues reads the XML from the application data directory and hands it to
 * ParseUpdateRecords. That method requires a single PlatformUpdateInfo block under the
 * UpgradePackage root and builds one record per child element, chosen by its EntryVersion. Version
 * 1 entries use long attribute names, while later versions use single-letter names; each later
 * version runs the earlier versions' fillers first and then its own, and ISOUpdateRecord1 to
 * ISOUpdateRecord5 each add fields to their base. The Parse helpers turn absent or malformed
 * attributes into fixed fallbacks instead of throwing, and a record is kept only with a brand
 * string, a processor number and a recognised SKU type. Each file access in this class is preceded
 * by FileCheck.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Generic;

namespace Intel.Overclocking.SDK.UpdateProcessing
{
    using BravaRex.Common;
    using BravaRex.XtuApplication;

    using IntelOverclockingSDK.Common;

    /// <summary>
    /// Record built from a version 1 or version 2 entry, and the base of the later record classes;
    /// its constructor defaults are what a field holds when no parser writes it.
    /// </summary>
    public class ISOUpdateRecord1: ISOUpdateRecord, IISOUpdateRecord1
    {
        public ISOUpdateRecord1():base()
        {
            this.EntryVersion = 0;
            this.Timestamp = DateTime.MinValue;
            this.BrandString = string.Empty;
            this.ProcessorNumber = string.Empty;

            // This is the same undefined marker ParseValue returns for missing or unparsable
            // attributes, so a fresh record and one parsed from empty attributes look alike.
            this.PerformanceCoreRatioTarget = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
            this.EfficientCoreRatioTarget = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
            this.FusedPL1Max = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
            this.TargetPL1 = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
            this.TargetPL2 = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
            this.FusedIccMax = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;

            this.VoltageOffset = IntelOverclockingSDK.Common.Constants.TuningControlUndefinedValue;
            // The AVX offsets start at 0 rather than the undefined marker, but the parsers replace
            // them with ParseValue results, which can be the marker.
            this.AVX2Offset = 0;
            this.AVX512Offset = 0;

            this.IsOptimizedProcessor = false;
            // DESKTOP is only a default: both parse paths drop a record whose SKU attribute
            // matches no known type, so a kept record never relies on it.
            this.SkuType = SKU_TYPE.DESKTOP;
        }
        /// <summary>
        /// Set to the EntryVersion that chose the parse path, which tells consumers whether the
        /// long or single-letter attribute layout filled the record.
        /// </summary>
        public uint EntryVersion {
            get; set;
        }
        /// <summary>
        /// Filled through ParseDate, which substitutes the current local time for a missing or
        /// unparsable date, so a record with a bad date looks freshly dated.
        /// </summary>
        public DateTime Timestamp
        {
            get; set;
        }
        /// <summary>
        /// BrandString and ProcessorNumber must both be non-empty for the parser to keep a record;
        /// an attribute present with an empty value fails the same way as a missing one.
        /// </summary>
        public string BrandString
        {
            get; set;
        }
        public string ProcessorNumber
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.PerformanceCoreRatioTarget"/>
        public uint PerformanceCoreRatioTarget
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.EfficientCoreRatioTarget"/>
        public uint EfficientCoreRatioTarget
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.FusedPL1Max"/>
        public uint FusedPL1Max
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.TargetPL1"/>
        public uint TargetPL1
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.TargetPL2"/>
        public uint TargetPL2
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.FusedIccMax"/>
        public uint FusedIccMax
        {
            get; set;
        }

        /// <see cref="IISOUpdateRecord.VoltageOffset"/>
        public uint VoltageOffset
        {
            get; set;
        }

        public uint AVX2Offset
        {
            get; set;
        }

        public uint AVX512Offset
        {
            get; set;
        }

        /// <summary>
        /// Version 1 entries set this only when the attribute exists, and an unparsable value gives
        /// false; version 2 and later use ParseBool, which gives false for anything but a true
        /// value.
        /// </summary>
        public Boolean IsOptimizedProcessor
        {
            get; set;
        }

        public SKU_TYPE SkuType
        {
            get; set;
        }
    }

    /// <summary>
    /// Adds the TVB switches and the per-active-P-core lists, filled from attributes p to v.
    /// </summary>
    public class ISOUpdateRecord3 : ISOUpdateRecord1, IISOUpdateRecord3
    {
        public ISOUpdateRecord3():base()
        {
            // ETVBDisable defaults to true, but UpdateRecordValuesVersion3 always overwrites it
            // with ParseBool, so a parsed entry without attribute p ends up false.
            this.ETVBDisable = true;
            this.TVBEnabled = false;
            // The lists start empty rather than null; the parser replaces each with its own list,
            // which is empty when its attribute is missing or any element fails to parse.
            this.ActivePCoreTargetSet = new List<uint>();
            this.TvbTargetOffset1Set = new List<uint>();
            this.TvbTargetOffset2Set = new List<uint>();
            this.TvbTargetTemp1Set = new List<uint>();
            this.TvbTargetTemp2Set = new List<uint>();
        }
        public Boolean ETVBDisable { get; set; }
        public Boolean TVBEnabled { get; set; }

        /** List of 'number of P-cores active' for which TVB offsets are populated */
        public List<uint> ActivePCoreTargetSet { get; set; }

        /** First set of temperature offset targets for each number of P-cores active */
        public List<uint> TvbTargetTemp1Set { get; set; }

        /// <summary>
        /// Matched by position with TvbTargetTemp1Set and ActivePCoreTargetSet; each list is parsed
        /// on its own and their lengths are not compared here, so a bad value empties only its own
        /// list.
        /// </summary>
        public List<uint> TvbTargetOffset1Set { get; set; }

        /** Second set of temperature offset targets for each number of P-cores active */
        public List<uint> TvbTargetTemp2Set { get; set; }

        public List<uint> TvbTargetOffset2Set { get; set; }
    }

    /// <summary>
    /// Adds the ISO type and the favored-core and ring values, filled from attributes w to ac.
    /// </summary>
    public class ISOUpdateRecord4 : ISOUpdateRecord3, IISOUpdateRecord4
    {
        /** ISO Type for e.g., energy efficiency iso, battery life iso, gaming iso etc */
        public IsoType IsoType { get; set; }

        /// <summary>
        /// The two ratio targets default to the undefined marker, while the favored-core
        /// temperatures and offsets default to 0; UpdateRecordValuesVersion4 overwrites all six.
        /// </summary>
        public uint TargetFavoredCoreRatio { get; set; } = Constants.TuningControlUndefinedValue;
        public uint TargetRingRatio { get; set; } = Constants.TuningControlUndefinedValue;
        public uint FavoredCoreTemp1 { get; set; }
        public uint FavoredCoreTemp2 { get; set; }
        public uint FavoredCoreTVBOffset1 { get; set; }
        public uint FavoredCoreTVBOffset2 { get; set; }

        public ISOUpdateRecord4() : base()
        {
            // During parsing, Enum.Parse of attribute w replaces this value, so the default
            // survives only in records built outside the parser.
            this.IsoType = IsoType.CpuTuningControlsIso;
        }
    }

    /// <summary>
    /// EntryVersion 5 record: the version 4 fields plus the E-core targets and per-core TVB values.
    /// </summary>
    public class ISOUpdateRecord5 : ISOUpdateRecord4, IISOUpdateRecord5
    {
        /// <summary>
        /// Filled from attribute ad by UpdateRecordValuesVersion5; the eight scalar values come
        /// from ae to al and fall back to the undefined marker when missing or malformed.
        /// </summary>
        public List<uint> ActiveECoreTargetSet { get; set; } = new List<uint>();
        public uint PerCoreTvbTargetTemp1 { get; set; }
        public uint PerCoreTvbTargetTemp2 { get; set; }
        public uint PerCoreTvbTargetOffset1 { get; set; }
        public uint PerCoreTvbTargetOffset2 { get; set; }
        public uint PerECoreTvbTargetTemp1 { get; set; }
        public uint PerECoreTvbTargetTemp2 { get; set; }
        public uint PerECoreTvbTargetOffset1 { get; set; }
        public uint PerECoreTvbTargetOffset2 { get; set; }
    }

    /// <summary>
    /// UpdateProcessing holds the logic necessary to process the local and downloaded update file for comparison.
    /// </summary>
    public sealed class UpdateProcessing : IUpdateProcessing
    {
        /// <summary>
        /// Singleton storage guarded by instanceLock; the constructor is also public, so separately
        /// constructed instances do not go through Instance.
        /// </summary>
        private static IUpdateProcessing instance;
        private static object instanceLock = new object();
        /// <summary>
        /// Joined to FileSystemCommon.XtuDataDirectory by every method here that touches the local
        /// manifest.
        /// </summary>
        private string updateFilename = "Update.xml";
 
        #region Public Interface Properties

        /// <summary>
        /// Public access to this singleton IUpdateProcessing class.
        /// </summary>
        public static IUpdateProcessing Instance
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule", Justification = "Reviewed. Suppression is OK here.")]
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Reviewed. Suppression is OK here.")]
            [SecuritySafeCritical]
            get
            {
                // Creation and Initialize both run inside the lock, so concurrent first callers
                // share one instance that is already initialized when returned.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new UpdateProcessing();
                        instance.Initialize();
                    }
                    return instance;
                }
            }
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Constructor for UpdateProcessing class
        /// </summary>
        public UpdateProcessing()
        {
        }

        /// <summary>
        /// Initialize the UpdateProcessing class.
        /// </summary>
        /// <returns>True on success</returns>
        public bool Initialize()
        {
            // Performs no setup and always reports success.
            return true;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// True when the manifest exists once FileCheck has run on it; an exception in FileCheck
        /// also yields false.
        /// </summary>
        public bool LocalUpdateFileExists()
        {
            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);

            return FileCheck(LocalUpdatePath);

        }

        /// <summary>
        /// Attempts to parse a string to uint value
        /// </summary>
        /// <param name="attributeValue"></param>
        private uint ParseValue(XAttribute attributeValue)
        {
            // A missing attribute, an empty value, the literal text TuningControlUndefinedValue in
            // any case, or text that uint.TryParse rejects all give the undefined marker; for
            // example "45" gives 45, while "-3", "4.5" or "abc" give the marker.
            uint value = 0;

            if (attributeValue == null)
            {
                return Constants.TuningControlUndefinedValue;
            }

            string stringValue = attributeValue.Value;

            if (!String.IsNullOrEmpty(stringValue))
            {
                // Naming the marker explicitly gives the same result as a failed parse; the check
                // only avoids treating the word as malformed input.
                if (stringValue.Equals("TuningControlUndefinedValue", StringComparison.OrdinalIgnoreCase))
                {
                    return Constants.TuningControlUndefinedValue;
                }
                
                if (!uint.TryParse(stringValue, out value))
                {
                    return Constants.TuningControlUndefinedValue;
                }
                return value;
            }

            return Constants.TuningControlUndefinedValue;
        }

        /// <summary>
        /// A missing or unparsable date becomes DateTime.Now. DateTime.TryParse here uses the
        /// current culture, unlike the package Date reads, which use InvariantCulture, so
        /// day-and-month orderings can parse differently between machines.
        /// </summary>
        private DateTime ParseDate(XAttribute attributeValue)
        {
            DateTime value;

            if (attributeValue == null)
            {
                return DateTime.Now;
            }

            string stringValue = attributeValue.Value;

            if (!DateTime.TryParse(stringValue, out value))
            {
                return DateTime.Now;
            }

            return value;
        }

        /// <summary>
        /// Returns true only when Boolean.TryParse succeeds and yields true, which accepts true in
        /// any case with surrounding whitespace; a missing attribute, "1", "yes" or other text
        /// gives false.
        /// </summary>
        private bool ParseBool(XAttribute attributeValue)
        {
            if (attributeValue == null)
            {
                return false;
            }

            string stringValue = attributeValue.Value;

            bool stringParsedSuccesfully = false;
            bool boolValue = false;

            stringParsedSuccesfully = Boolean.TryParse(stringValue, out boolValue);

            return (stringParsedSuccesfully && boolValue);
        }

        /// <summary>
        /// All-or-nothing comma split: "18,17,16" gives three values, but "18,,16" or a trailing
        /// comma produces an empty piece that fails to parse, so the whole result is empty. A
        /// missing attribute or an empty value also gives an empty list.
        /// </summary>
        private List<uint> ParseUintList(XAttribute attributeValue)
        {
            var result = new List<uint>();

            if (attributeValue != null)
            {
                String attrList = attributeValue.Value;
                foreach (string subString in attrList.Split(','))
                {
                    uint parsedValue;
                    if (uint.TryParse(subString, out parsedValue))
                    {
                        result.Add(parsedValue);
                    }
                    else
                    {
                        return new List<uint>();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Return a string from the attribute value
        /// </summary>
        /// <param name="attributeValue"></param>
        private string ParseString(XAttribute attributeValue)
        {
            // A missing attribute and an empty value both come back as an empty string, which the
            // record checks treat alike.
            if (attributeValue != null)
            {
                return (attributeValue.Value);
            }
            return string.Empty;
        }

        /// <summary>
        /// Performs basic security validation on the file including no symbolic link check.
        /// </summary>
        private bool FileCheck(string fullFilePath)
        {
            // SecurityCheck.RemoveFileIfSymOrHardLink runs before the existence test, so a path
            // that call removes reports false; any exception from it is logged and also reported
            // as false.
            try
            {
                SecurityCheck sc = new SecurityCheck();

                sc.RemoveFileIfSymOrHardLink(fullFilePath);

                if (File.Exists(fullFilePath))
                    return true;
            }
            catch (Exception exc)
            {
                Log.LogError("Local Update.xml file check error: " + exc.ToString());
            }
            return false;
        }

        public DateTime GetUpdateTimestamp()
        {
            // Both start as DateTime.MinValue, which is what comes back when the file is missing
            // or its Date cannot be read.
            DateTime result = new DateTime();
            DateTime utcTimestamp = new DateTime();
            
            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);

            // The FileCheck result is ignored: its effect on the path happens first, and the
            // existence test below decides whether to read.
            FileCheck(LocalUpdatePath);
            try
            {
                if (File.Exists(LocalUpdatePath))
                {
                    Log.LogInformation("UpdateStorageManager: local update.xml file located.");

                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        
                        doc.PreserveWhitespace = true;

                        doc.Load(LocalUpdatePath);

                        using (var nodeReader = new XmlNodeReader(doc))
                        {
                            // skip whitespaces, XmlDeclaration, and etc.
                            nodeReader.MoveToContent();

                            // get the document element  
                            var el = System.Xml.Linq.XDocument.Load(nodeReader);

                            // The XPath is rooted, so an UpgradePackage that is not the document
                            // element is not found; First then throws and the catch leaves result
                            // at MinValue.
                            var UpgradePackages = el.XPathSelectElements("/UpgradePackage");

                            // *** There should really only be one UpgradePackage tag ***
                            var package = UpgradePackages.First();
                            // Date is parsed with InvariantCulture and, unlike ParseDate, a
                            // missing or bad value throws, ending in the catch with result
                            // unchanged.
                            utcTimestamp = DateTime.Parse(package.Attribute("Date").Value, System.Globalization.CultureInfo.InvariantCulture);
                            result = utcTimestamp;
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.LogError("UpdateStorageManager: Exception occurred parsing manifest: " + exc.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogError("Exception occurred: " + exc.ToString());
            }

            return result;

        }

        /// <summary>
        /// Loads the UpgradePackage element from the local manifest file and returns the ISO update records.
        /// </summary>
        /// <returns>List of ISO update records.</returns>
        public List<UpdateRecord> LoadUpdateISOValues()
        {
            // The list stays empty unless ParseUpdateRecords returns normally; if that call
            // throws, an empty list comes back even when some records were already built.
            List<UpdateRecord> updateRecordList = new List<UpdateRecord>();

            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);

            FileCheck(LocalUpdatePath);
            try
            {
                if (File.Exists(LocalUpdatePath))
                {
                    Log.LogInformation("UpdateStorageManager: local update.xml file located.");
                    // A zero-length file returns no records straight away; XmlDocument.Load would
                    // otherwise throw on it and log an error.
                    if(new FileInfo(LocalUpdatePath).Length == 0)
                    {
                        return updateRecordList;
                    }

                    try
                    {
                        XmlDocument doc = new XmlDocument();

                        doc.PreserveWhitespace = true;

                        doc.Load(LocalUpdatePath);

                        updateRecordList = this.ParseUpdateRecords(doc);
                    }
                    catch (Exception exc)
                    {
                        Log.LogError("UpdateStorageManager: Exception in LoadLocalUpdateXML : " + exc.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogError("UpdateStorageManager: Exception in LoadLocalUpdateXML : " + exc.ToString());
            }

            return updateRecordList;
        }

        /// <summary>
        /// Converts the DOM to an XDocument and walks each child of the one PlatformUpdateInfo
        /// element. Children without EntryVersion are skipped, unknown versions are logged and
        /// skipped, and records that fail their checks are logged and dropped. An exception inside
        /// the loop stops the walk but keeps the records already added; exceptions while loading or
        /// querying the document reach the caller.
        /// </summary>
        public List<UpdateRecord> ParseUpdateRecords(XmlDocument xmlDoc)
        {
            List<UpdateRecord> updateRecordList = new List<UpdateRecord>();

            using (var nodeReader = new XmlNodeReader(xmlDoc))
            {
                // skip whitespaces, XmlDeclaration, and etc.
                nodeReader.MoveToContent();

                // get the document element  
                var el = System.Xml.Linq.XDocument.Load(nodeReader);

                System.Xml.Linq.XDocument doc = el;

                var PlatformUpdate = doc.XPathSelectElements("/UpgradePackage/PlatformUpdateInfo");

                // Zero blocks and more than one block both abort with an empty list; the path is
                // rooted, so the block must sit directly under the UpgradePackage document
                // element.
                if (1 != PlatformUpdate.Count())
                {
                    Log.LogInformation("UpdateProcessing: Incorrect number of PlatformUpdateInfo blocks in the update.xml. Aborting update");
                    
                    return updateRecordList;
                }

                var PlatformBlock = PlatformUpdate.First();
                try
                {
                    foreach (var platformBlock in PlatformBlock.Elements())
                    {
                        if (platformBlock.Attribute("EntryVersion") != null)
                        {
                            // int.Parse throws on a non-numeric value, which ends the whole loop
                            // through the catch below instead of skipping only this entry.
                            int EntryVersion = int.Parse(platformBlock.Attribute("EntryVersion").Value);

                            bool parseResult = false;

                            // Each case builds the record class for its version. Versions 2 to 5
                            // share the single-letter layout through UpdateRecordValuesVersion2,
                            // and each higher case adds the next filler on top.
                            switch (EntryVersion)
                            {
                                case ISOUpdateRecordVersion.V1:
                                    var update1Record = new ISOUpdateRecord1();
                                    update1Record.EntryVersion = (uint)EntryVersion;
                                    // Version 1 uses long attribute names, including Date for the
                                    // timestamp, and is filled inline rather than through a
                                    // helper.
                                    update1Record.Timestamp = this.ParseDate(platformBlock.Attribute("Date"));
                                    update1Record.PerformanceCoreRatioTarget = this.ParseValue(platformBlock.Attribute("PerformanceCoreRatioTarget"));
                                    update1Record.EfficientCoreRatioTarget = this.ParseValue(platformBlock.Attribute("EfficientCoreRatioTarget"));
                                    update1Record.FusedPL1Max = this.ParseValue(platformBlock.Attribute("FusedPL1Max"));
                                    update1Record.TargetPL1 = this.ParseValue(platformBlock.Attribute("TargetPL1"));
                                    update1Record.TargetPL2 = this.ParseValue(platformBlock.Attribute("TargetPL2"));
                                    update1Record.FusedIccMax = this.ParseValue(platformBlock.Attribute("FusedIccMax"));
                                    update1Record.VoltageOffset = this.ParseValue(platformBlock.Attribute("VoltageOffset"));
                                    update1Record.AVX2Offset = this.ParseValue(platformBlock.Attribute("AVX2Offset"));
                                    update1Record.AVX512Offset = this.ParseValue(platformBlock.Attribute("AVX512Offset"));
                                    update1Record.BrandString = this.ParseString(platformBlock.Attribute("BrandString"));
                                    update1Record.ProcessorNumber = this.ParseString(platformBlock.Attribute("ProcessorNumber"));
                                    // Only a present attribute can change the default false, and a
                                    // failed Boolean.TryParse still leaves false, so only a parsed
                                    // true sets it.
                                    if (platformBlock.Attribute("IsOptimizedProcessor") != null)
                                    {
                                        Boolean optCheck;

                                        Boolean isOptimized =
                                            Boolean.TryParse(platformBlock.Attribute("IsOptimizedProcessor").Value, out optCheck);

                                        if (!isOptimized)
                                        {
                                            update1Record.IsOptimizedProcessor = false;
                                        }
                                        else
                                        {
                                            update1Record.IsOptimizedProcessor = optCheck;
                                        }
                                    }

                                    bool skuTypeResult = false;

                                    // Matching is a case-insensitive substring test tried in the
                                    // order DESKTOP, MOBILE, WORKSTATION; for example "Mobile-H"
                                    // selects MOBILE, and a value containing both DESKTOP and
                                    // MOBILE selects DESKTOP. A missing or unmatched value leaves
                                    // skuTypeResult false.
                                    if (platformBlock.Attribute("SkuType") != null)
                                    {
                                        string sku = this.ParseString(platformBlock.Attribute("SkuType"));
                                        
                                        if (sku.IndexOf("DESKTOP", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            update1Record.SkuType = SKU_TYPE.DESKTOP;
                                            skuTypeResult = true;
                                        }
                                        else if (sku.IndexOf("MOBILE", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            update1Record.SkuType = SKU_TYPE.MOBILE;
                                            skuTypeResult = true;
                                        }
                                        else if (sku.IndexOf("WORKSTATION", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            update1Record.SkuType = SKU_TYPE.WORKSTATION;
                                            skuTypeResult = true;
                                        }
                                    }
                                    
                                    // The record is kept only with a non-empty brand string, a
                                    // non-empty processor number and a matched SKU; the numeric
                                    // fields may still hold the undefined marker.
                                    parseResult = ((!string.IsNullOrEmpty(update1Record.BrandString) && !string.IsNullOrEmpty(update1Record.ProcessorNumber)) && skuTypeResult);
                                    if (parseResult && update1Record != null)
                                    {
                                        updateRecordList.Add(update1Record);
                                    }
                                    else
                                    {
                                        Log.LogError("LoadUpdateISOValues: Record is missing key information. Discarding update record.");
                                    };
                                    break;

                                case ISOUpdateRecordVersion.V2:
                                    // Version 2 reuses ISOUpdateRecord1 but fills it from the
                                    // single-letter attributes.
                                    update1Record = new ISOUpdateRecord1();
                                    parseResult = this.UpdateRecordValuesVersion2(platformBlock, EntryVersion, update1Record);
                                    if (parseResult && update1Record != null)
                                    {
                                        updateRecordList.Add(update1Record);
                                    }
                                    else
                                    {
                                        Log.LogError("LoadUpdateISOValues: Record is missing key information. Discarding update record.");
                                    };
                                    break;

                                case ISOUpdateRecordVersion.V3:
                                    var update3Record = new ISOUpdateRecord3();
                                    parseResult = this.UpdateRecordValuesVersion2(platformBlock, EntryVersion, update3Record);
                                    // On bool, &= evaluates its right side even after a false, so
                                    // every filler runs and the record is dropped only afterwards;
                                    // the Version3 filler always returns true, so only the
                                    // Version2 checks can reject.
                                    parseResult &= this.UpdateRecordValuesVersion3(platformBlock, update3Record);
                                    if (parseResult && update3Record != null)
                                    {
                                        updateRecordList.Add(update3Record);
                                    }
                                    else
                                    {
                                        Log.LogError("LoadUpdateISOValues: Record is missing key information. Discarding update record.");
                                    };
                                    break;

                                case ISOUpdateRecordVersion.V4:
                                    var update4Record = new ISOUpdateRecord4();
                                    parseResult = this.UpdateRecordValuesVersion2(platformBlock, EntryVersion, update4Record);
                                    parseResult &= this.UpdateRecordValuesVersion3(platformBlock, update4Record);
                                    // UpdateRecordValuesVersion4 throws when attribute w is
                                    // missing or names no IsoType member, which ends the loop
                                    // through the catch below rather than dropping only this
                                    // entry.
                                    parseResult &= this.UpdateRecordValuesVersion4(platformBlock, update4Record);
                                    if (parseResult && update4Record != null)
                                    {
                                        updateRecordList.Add(update4Record);
                                    }
                                    else
                                    {
                                        Log.LogError("LoadUpdateISOValues: Record is missing key information. Discarding update record.");
                                    };
                                    break;

                                case ISOUpdateRecordVersion.V5:
                                    var update5Record = new ISOUpdateRecord5();
                                    parseResult = this.UpdateRecordValuesVersion2(platformBlock, EntryVersion, update5Record);
                                    parseResult &= this.UpdateRecordValuesVersion3(platformBlock, update5Record);
                                    parseResult &= this.UpdateRecordValuesVersion4(platformBlock, update5Record);
                                    parseResult &= this.UpdateRecordValuesVersion5(platformBlock, update5Record);
                                    if (parseResult)
                                    {
                                        updateRecordList.Add(update5Record);
                                    }
                                    else
                                    {
                                        Log.LogError("LoadUpdateISOValues: Record is missing key information. Discarding update record.");
                                    };
                                    break;

                                default: 
                                    // Any EntryVersion not matched above is logged as a warning
                                    // and produces no record.
                                    Log.LogWarning("UpdateProcessing: Encountered unknown ISO record type: " + EntryVersion);
                                    break;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.LogError("UpdateStorageManager: cannot parse local update.xml file: " + exc.ToString());
                }
            }
            return updateRecordList;
        }

        private bool UpdateRecordValuesVersion4(XElement platformBlock, ISOUpdateRecord4 updateRecord)
        {
            // Enum.Parse is case-sensitive, accepts a numeric string, and throws on an empty
            // string, so a missing w stops the whole parse loop in the caller.
            updateRecord.IsoType = (IsoType) (Enum.Parse(typeof(IsoType), this.ParseString(platformBlock.Attribute("w"))));
            // The favored-core and ring targets follow the single-letter run from "x".
            updateRecord.TargetFavoredCoreRatio = this.ParseValue(platformBlock.Attribute("x"));
            updateRecord.TargetRingRatio = this.ParseValue(platformBlock.Attribute("y"));
            updateRecord.FavoredCoreTemp1 = this.ParseValue(platformBlock.Attribute("z"));
            updateRecord.FavoredCoreTemp2 = this.ParseValue(platformBlock.Attribute("aa"));
            updateRecord.FavoredCoreTVBOffset1 = this.ParseValue(platformBlock.Attribute("ab"));
            updateRecord.FavoredCoreTVBOffset2 = this.ParseValue(platformBlock.Attribute("ac"));

            return true;
        }

        /// <summary>
        /// Reads the E-core list from ad and eight scalar values from ae to al; missing attributes
        /// give an empty list or the undefined marker, and the method always returns true.
        /// </summary>
        private bool UpdateRecordValuesVersion5(XElement platformBlock, ISOUpdateRecord5 updateRecord)
        {
            updateRecord.ActiveECoreTargetSet = this.ParseUintList(platformBlock.Attribute("ad"));
            updateRecord.PerCoreTvbTargetTemp1 = this.ParseValue(platformBlock.Attribute("ae"));
            updateRecord.PerCoreTvbTargetTemp2 = this.ParseValue(platformBlock.Attribute("af"));
            updateRecord.PerCoreTvbTargetOffset1 = this.ParseValue(platformBlock.Attribute("ag"));
            updateRecord.PerCoreTvbTargetOffset2 = this.ParseValue(platformBlock.Attribute("ah"));
            updateRecord.PerECoreTvbTargetTemp1 = this.ParseValue(platformBlock.Attribute("ai"));
            updateRecord.PerECoreTvbTargetTemp2 = this.ParseValue(platformBlock.Attribute("aj"));
            updateRecord.PerECoreTvbTargetOffset1 = this.ParseValue(platformBlock.Attribute("ak"));
            updateRecord.PerECoreTvbTargetOffset2 = this.ParseValue(platformBlock.Attribute("al"));

            return true;
        }

        /// <summary>
        /// Fills the TVB switches from p and q with ParseBool and the five lists from r to v with
        /// ParseUintList; missing attributes give false and empty lists, and the method always
        /// returns true, so it never rejects a record.
        /// </summary>
        private bool UpdateRecordValuesVersion3(XElement platformBlock, IISOUpdateRecord3 updateRecord)
        {
            updateRecord.ETVBDisable = this.ParseBool(platformBlock.Attribute("p"));
            updateRecord.TVBEnabled = this.ParseBool(platformBlock.Attribute("q"));
            updateRecord.ActivePCoreTargetSet = this.ParseUintList(platformBlock.Attribute("r"));
            updateRecord.TvbTargetTemp1Set = this.ParseUintList(platformBlock.Attribute("s"));
            updateRecord.TvbTargetOffset1Set = this.ParseUintList(platformBlock.Attribute("t"));
            updateRecord.TvbTargetTemp2Set = this.ParseUintList(platformBlock.Attribute("u"));
            updateRecord.TvbTargetOffset2Set = this.ParseUintList(platformBlock.Attribute("v"));

            return true;
        }

        /// <summary>
        /// Fills every base field from attributes b to o and holds the only validation for versions
        /// 2 to 5: the result is true only with a non-empty brand string from l, a non-empty
        /// processor number from m and a matched SKU from o.
        /// </summary>
        private bool UpdateRecordValuesVersion2(XElement platformBlock, int EntryVersion, IISOUpdateRecord1 updateRecord)
        {
            updateRecord.EntryVersion = (uint)EntryVersion;
            updateRecord.Timestamp = this.ParseDate(platformBlock.Attribute("b"));
            updateRecord.PerformanceCoreRatioTarget = this.ParseValue(platformBlock.Attribute("c"));
            updateRecord.EfficientCoreRatioTarget = this.ParseValue(platformBlock.Attribute("d"));
            updateRecord.FusedPL1Max = this.ParseValue(platformBlock.Attribute("e"));
            updateRecord.TargetPL1 = this.ParseValue(platformBlock.Attribute("f"));
            updateRecord.TargetPL2 = this.ParseValue(platformBlock.Attribute("g"));
            updateRecord.FusedIccMax = this.ParseValue(platformBlock.Attribute("h"));
            updateRecord.VoltageOffset = this.ParseValue(platformBlock.Attribute("i"));
            updateRecord.AVX2Offset = this.ParseValue(platformBlock.Attribute("j"));
            updateRecord.AVX512Offset = this.ParseValue(platformBlock.Attribute("k"));
            updateRecord.BrandString = this.ParseString(platformBlock.Attribute("l"));
            updateRecord.ProcessorNumber = this.ParseString(platformBlock.Attribute("m"));
            updateRecord.IsOptimizedProcessor = this.ParseBool(platformBlock.Attribute("n"));
            
            bool skuTypeResult = false;
            if (platformBlock.Attribute("o") != null)
            {
                string sku = this.ParseString(platformBlock.Attribute("o"));

                // SKU codes are substring tests for 1, then 2, then 3: "1" gives DESKTOP, "2"
                // MOBILE and "3" WORKSTATION. A value such as "12" or "21" gives DESKTOP because 1
                // is tested first, and anything without these digits fails.
                if (sku.IndexOf("1", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    updateRecord.SkuType = SKU_TYPE.DESKTOP;
                    skuTypeResult = true;
                }
                else if (sku.IndexOf("2", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    updateRecord.SkuType = SKU_TYPE.MOBILE;
                    skuTypeResult = true;
                }
                else if (sku.IndexOf("3", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    updateRecord.SkuType = SKU_TYPE.WORKSTATION;
                    skuTypeResult = true;
                }
            }

            var parseResult = ((!string.IsNullOrEmpty(updateRecord.BrandString) && !string.IsNullOrEmpty(updateRecord.ProcessorNumber))
                              && skuTypeResult);

            return parseResult;
        }
        #endregion
     }
}
