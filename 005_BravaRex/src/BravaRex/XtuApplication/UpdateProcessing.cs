using IntelOverclockingSDK.Common.Constants;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// The numeric values follow declaration order, starting at zero with DESKTOP.
    /// </summary>
    public enum SKU_TYPE : uint
    {
        DESKTOP,
        MOBILE,
        WORKSTATION,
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
    /// Adds only the IsoType on top of the version 3 fields.
    /// </summary>
    public interface IISOUpdateRecord4 : IISOUpdateRecord3
    {
        IsoType IsoType
        {
            get;
            set;
        }
    }
}
