using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// The numeric values follow declaration order, starting at zero with DESKTOP. The ISO table
    /// names a record that is not a mobile part Normal (the desktop value) and a mobile one Mobile.
    /// </summary>
    public enum SKU_TYPE : uint
    {
        DESKTOP,
        MOBILE,
        WORKSTATION,
        Normal = DESKTOP,
        Mobile = MOBILE,
    };
}

namespace Intel.Overclocking.SDK.UpdateProcessing
{
    using System.Collections.Generic;
    using System;
    using BravaRex.XtuApplication;

    /// <summary>
    /// Values expected in EntryVersion; each later version adds fields to the records that carry
    /// it.
    /// </summary>
    public static class ISOUpdateRecordVersion
    {
        public const int V1 = 1;
        public const int V2 = 2;
        public const int V3 = 3;
        public const int V4 = 4;
        public const int V5 = 5;
    }
    /// <summary>
    /// The purpose of this interface is to process the incoming update file
    /// </summary>
    public interface IUpdateProcessing
    {
        #region APIS

        /// <summary>
        /// This will do the initial loading of the update file into the current update file path
        /// </summary>
        bool Initialize();

        /// <summary>
        /// This will check if the update file exists locally
        /// </summary>
        bool LocalUpdateFileExists();

        /// <summary>
        /// This will load the iso values from the update file
        /// </summary>
        /// <returns>UpdateRecord</returns>
        List<UpdateRecord> LoadUpdateISOValues();

        /// <summary>
        /// This API will retrieve the timestamp of either the xml or the later version update file dat if it exists
        /// </summary>
        DateTime GetUpdateTimestamp();

        #endregion /* APIS*/
    }

    /// <summary>
    /// This interface will represent the update record which is a record with a set of ISO values keyed to processorNumbers and brandStrings
    /// </summary>
    public interface UpdateRecord
    {
        /// <summary>
        /// Tells which record version this entry follows and so which version-specific fields hold
        /// data.
        /// </summary>
        uint EntryVersion
        {
            get;
            set;
        }

        DateTime Timestamp
        {
            get;
            set;
        }

        string BrandString
        {
            get;
            set;
        }
        
        string ProcessorNumber
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The ISO records of an update file, as XtuTuning applies them to its ISO table.
    /// </summary>
    public class UpdateManifest
    {
        /// <summary>The version of the update file's package.</summary>
        public Version Version { get; set; }

        public IEnumerable<ISOUpdateRecord> IsoUpdateRecords { get; set; } = new List<ISOUpdateRecord>();
    }

    /// <summary>
    /// An update record that carries ISO values; each one also implements the IISOUpdateRecordN
    /// interface of its EntryVersion.
    /// </summary>
    public interface ISOUpdateRecord : UpdateRecord
    {
    }

    /// <summary>
    /// This interface is the multiple ISO update version
    /// </summary>
    /// <remarks>All update records should implement this interface, but the data will be dependent on the entry verion number of the specific update record</remarks>
    public interface IISOUpdateRecord1
    {
        /// <summary>
        /// Every update record exposes these fields, but which of them are filled depends on
        /// EntryVersion.
        /// </summary>
        uint AVX2Offset
        {
            get;
            set;
        }
        uint AVX512Offset
        {
            get;
            set;
        }

        string BrandString
        {
            get;
            set;
        }
        uint EfficientCoreRatioTarget
        {
            get;
            set;
        }
        uint EntryVersion
        {
            get;
            set;
        }
        uint FusedIccMax
        {
            get;
            set;
        }
        uint FusedPL1Max
        {
            get;
            set;
        }
        bool IsOptimizedProcessor
        {
            get;
            set;
        }
        uint PerformanceCoreRatioTarget
        {
            get;
            set;
        }
        string ProcessorNumber
        {
            get;
            set;
        }
        SKU_TYPE SkuType
        {
            get;
            set;
        }
        uint TargetPL1
        {
            get;
            set;
        }
        uint TargetPL2
        {
            get;
            set;
        }
        DateTime Timestamp
        {
            get;
            set;
        }
        uint VoltageOffset
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Adds per-core target and TVB settings as lists, which a record may carry for more than one
    /// target.
    /// </summary>
    public interface IISOUpdateRecord3 : IISOUpdateRecord1
    {
        /// <summary>
        /// The TVB lists and this set are separate lists, and nothing in these contracts requires
        /// them to be the same length.
        /// </summary>
        List<uint> ActivePCoreTargetSet
        {
            get;
            set;
        }
        bool ETVBDisable
        {
            get;
            set;
        }
        bool TVBEnabled
        {
            get;
            set;
        }
        List<uint> TvbTargetOffset1Set
        {
            get;
            set;
        }
        List<uint> TvbTargetOffset2Set
        {
            get;
            set;
        }
        List<uint> TvbTargetTemp1Set
        {
            get;
            set;
        }
        List<uint> TvbTargetTemp2Set
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Adds the IsoType and the favored-core and ring targets on top of the version 3 fields.
    /// </summary>
    public interface IISOUpdateRecord4 : IISOUpdateRecord3
    {
        IsoType IsoType
        {
            get;
            set;
        }
        uint TargetFavoredCoreRatio { get; set; }
        uint TargetRingRatio { get; set; }
        uint FavoredCoreTemp1 { get; set; }
        uint FavoredCoreTemp2 { get; set; }
        uint FavoredCoreTVBOffset1 { get; set; }
        uint FavoredCoreTVBOffset2 { get; set; }
    }

    /// <summary>
    /// Adds the E-core targets and the per-core TVB thresholds and offsets of P- and E-cores.
    /// </summary>
    public interface IISOUpdateRecord5 : IISOUpdateRecord4
    {
        List<uint> ActiveECoreTargetSet { get; set; }
        uint PerCoreTvbTargetTemp1 { get; set; }
        uint PerCoreTvbTargetTemp2 { get; set; }
        uint PerCoreTvbTargetOffset1 { get; set; }
        uint PerCoreTvbTargetOffset2 { get; set; }
        uint PerECoreTvbTargetTemp1 { get; set; }
        uint PerECoreTvbTargetTemp2 { get; set; }
        uint PerECoreTvbTargetOffset1 { get; set; }
        uint PerECoreTvbTargetOffset2 { get; set; }
    }
}
