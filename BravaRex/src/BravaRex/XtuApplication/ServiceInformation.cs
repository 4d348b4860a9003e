/*
 * Builds a snapshot of processor, platform, watchdog, version and memory-slot facts as string
 * key/value pairs when the object is constructed, plus a few functions that return current values
 * for facts that change. The constructor runs ObtainCPUInfo first. That call records the CPUID
 * brand string and runs the ISO table lookup. Only when the connection status is OK does it then
 * append watchdog, platform, version and SPD entries. A static table keyed by ISO type and by
 * (family, model) holds per-processor records, and a record matches when its processor number
 * appears as a whole token in the brand string. Other methods turn compatibility flags into
 * messages, read or write one reboot setting, and refresh ISO keys in the stored dictionary later
 * on.
 */
namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using Unity;

    using PlatformDetection;

    using HardwareAccess;

    using Common;
    using HardwareServices;

    using XmlSerializationHelper = Common.XmlSerializationHelper;
    using static IntelOverclockingSDK.Common.IsoTypeExtensions;

    public class ServiceInformation : IServiceInformation
    {
        /// <summary>
        /// Reported unchanged under the ServiceInterfaceLevel key by AppendServiceInfo.
        /// </summary>
        private const string SERVICEINTERFACELEVEL = "3";

        /// <summary>
        /// Assigned once at the end of the constructor. It is then changed in place by
        /// CheckForIsoSupportWithRegistryKey and UpdateIsoSupport, and GetServiceInformation hands
        /// out this same instance.
        /// </summary>
        private Dictionary<string, string> serviceInformation;
        /// <summary>
        /// Stays empty unless the connection status was OK during construction, because only
        /// AppendWatchdogInfo adds to it.
        /// </summary>
        private Dictionary<string, Func<string>> dynamicServiceInformation = new Dictionary<string, Func<string>>();

        /// <summary>
        /// Set inside ObtainCPUInfo and read by IsIsoSupported. It stays null when the
        /// compatibility flags stop the hardware queries or an exception is thrown before the brand
        /// string is read.
        /// </summary>
        private string processorBrandString;

        /// <summary>
        /// Static, so each construction replaces it for every instance. The static
        /// AppendServiceInfo reads it, and this is why the constructor assigns it before calling
        /// anything else.
        /// </summary>
        private static IPlatformInformation _platformInfo = null;
        private ISPDAccess _spdAccess;
        private ICpuidInfoAccess _cpuidInfoAccess;
        private IIpfService _ipfService;
        private IApplicationSettings _appSettings;

        /// <summary>
        /// Outer key is the ISO type and inner key is the (family, model) pair from
        /// ProcessorDesignation. An empty list lets the ContainsKey check pass, but nothing can
        /// match, so support stays false. An ISO type missing from the outer dictionary makes the
        /// indexer throw inside IsIsoSupported, which logs the error and returns false. Record
        /// order matters, because the first record whose ProcessorNumber matches ends the search.
        /// </summary>
        public static Dictionary<IsoType, Dictionary<KeyValuePair<ProcessorFamily, ProcessorModel>, List<IsoProcessorValues>>> IsoProcessorVariantList { get; } =
            new Dictionary<IsoType, Dictionary<KeyValuePair<ProcessorFamily, ProcessorModel>, List<IsoProcessorValues>>>
            {
                {
                    IsoType.Iso,
                    new Dictionary<KeyValuePair<ProcessorFamily, ProcessorModel>, List<IsoProcessorValues>>
                    {
                        {
                            new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeS),
                            new List<IsoProcessorValues>
                            {
                                // No records
                            }
                        },
                        {
                            new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeM),
                            new List<IsoProcessorValues>
                            {
                                new IsoProcessorValues
                                {
                                // Within this class only ProcessorNumber, SkuType,
                                // IsOptimizedProcessor, PerformanceCoreRatioTarget and BrandString
                                // (in a log line) are read from a record. The remaining values are
                                // carried for whatever reads this public table.
                                Timestamp = new DateTime(2024, 7, 29),
                                BrandString = "Intel(R) Core(TM) Ultra 9 285K",
                                ProcessorNumber = "9 285k",
                                ActivePCoreTargetSet = new uint[] { 57, 57, 55, 55, 55, 55, 55, 55 },
                                PerCoreRatioTarget = 55,
                                FavoredCoreRatioTarget = 57,
                                EfficientCoreRatioTarget = 47,
                                RingRatioTarget = 40,
                                FusedIccMax = 400,
                                TargetPL1 = 295,
                                TargetPL2 = 295,
                                TvbTargetTemp1Set = new uint[8] { 90, 90, 90, 90, 90, 90, 90, 90 },
                                TvbTargetOffset1Set = new uint[2] { 1, 1 },
                                TvbTargetTemp2Set = new uint[8] { 0, 0, 0, 0, 0, 0, 0, 0 },
                                TvbTargetOffset2Set = new uint[8] { 0, 0, 0, 0, 0, 0, 0, 0 },
                                PerCoreTvbTargetTemp2 = 0,
                                PerCoreTvbTargetOffset1 = 0,
                                PerCoreTvbTargetOffset2 = 0,
                                FavoredCoreTvbTargetTemp1 = 90,
                                FavoredCoreTvbTargetOffset1 = 1,

                                VoltageOffset = 0,
                                AVX2Offset = 0,
                                AVX512Offset = 0,
                                IsOptimizedProcessor = false,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2026, 3, 6),
                                BrandString = "Intel(R) Core(TM) Ultra 7 270K Plus",
                                ProcessorNumber = "7 270K Plus",
                                ActivePCoreTargetSet = new uint[] { 55, 55, 55, 55, 55, 55, 55, 55 },
                                EfficientCoreRatioTarget = 49,
                                ActiveECoreTargetSet = new uint[] { 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, 49, },
                                FusedIccMax = 400,
                                TargetPL1 = 280,
                                TargetPL2 = 280,

                                VoltageOffset = 0,
                                AVX2Offset = 0,
                                AVX512Offset = 0,
                                IsOptimizedProcessor = false,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                              Timestamp = new DateTime(2024, 7, 29),
                                BrandString = "Intel(R) Core(TM) Ultra 7 265K",
                                ProcessorNumber = "7 265k",
                                ActivePCoreTargetSet = new uint[] { 55, 55, 53, 53, 53, 53, 53, 53 },
                                PerCoreRatioTarget = 55,
                                PerCoreTvbTargetTemp1 = 0,
                                PerCoreTvbTargetTemp2 = 0,
                                EfficientCoreRatioTarget = 47,
                                RingRatioTarget = 40,
                                FusedIccMax = 300,
                                TargetPL1 = 230,
                                TargetPL2 = 230,
                                TvbTargetTemp1Set = new uint[8] { 0, 0, 0, 0, 0, 0, 0, 0 },

                                VoltageOffset = 0,
                                AVX2Offset = 0,
                                AVX512Offset = 0,
                                IsOptimizedProcessor = false,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2026, 3, 6),
                                BrandString = "Intel(R) Core(TM) Ultra 5 250KF Plus",
                                ProcessorNumber = "5 250KF Plus",
                                ActivePCoreTargetSet = new uint[] { 53, 53, 52, 52, 52, 52, },
                                EfficientCoreRatioTarget = 47,
                                ActiveECoreTargetSet = new uint[] { 47, 47, 47, 47, 47, 47, 47, 47, 47, 47, 47, 47, },
                                FusedIccMax = 347,
                                TargetPL1 = 200,
                                TargetPL2 = 200,

                                VoltageOffset = 0,
                                AVX2Offset = 0,
                                AVX512Offset = 0,
                                IsOptimizedProcessor = false,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2026, 3, 6),
                                BrandString = "Intel(R) Core(TM) Ultra 5 250K Plus",
                                ProcessorNumber = "5 250K Plus",
                                ActivePCoreTargetSet = new uint[] { 53, 53, 52, 52, 52, 52, },
                                EfficientCoreRatioTarget = 47,
                                ActiveECoreTargetSet = new uint[] { 47, 47, 47, 47, 47, 47, 47, 47, 47, 47, 47, 47, },
                                FusedIccMax = 347,
                                TargetPL1 = 200,
                                TargetPL2 = 200,

                                VoltageOffset = 0,
                                AVX2Offset = 0,
                                AVX512Offset = 0,
                                IsOptimizedProcessor = false,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                  Timestamp = new DateTime(2024, 7, 29),
                                BrandString = "Intel(R) Core(TM) Ultra 5 245K",
                                ProcessorNumber = "5 245k",
                                ActivePCoreTargetSet = new uint[] { 52, 52, 51, 51, 51, 51 },
                                PerCoreRatioTarget = 52,
                                PerCoreTvbTargetTemp1 = 0,
                                PerCoreTvbTargetTemp2 = 0,
                                EfficientCoreRatioTarget = 47,
                                RingRatioTarget = 40,
                                FusedIccMax = 194,
                                TargetPL1 = 145,
                                TargetPL2 = 145,
                                TvbTargetTemp1Set = new uint[6] { 0, 0, 0, 0, 0, 0 },

                                VoltageOffset = 0,
                                AVX2Offset = 0,
                                AVX512Offset = 0,
                                IsOptimizedProcessor = false,
                                SkuType = SKU_TYPE.Normal,
                                },
                            }
                        },
                        {
                            new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeMAdvanced),
                            new List<IsoProcessorValues>
                            {
                                new IsoProcessorValues
                                {
                                // These records fill only the E-core targets and per-E-core TVB
                                // fields. A List<uint> fits here because ActiveECoreTargetSet is
                                // typed as IEnumerable<uint>. With SkuType Normal, the mobile
                                // filter in IsIsoSupported never rejects them.
                                Timestamp = new DateTime(2026, 3, 6),
                                BrandString = "Intel(R) Core(TM) Ultra 9 290HX Plus",
                                ProcessorNumber = "9 290HX Plus",
                                EfficientCoreRatioTarget = 48,
                                ActiveECoreTargetSet = new List<uint> { 48, 48, 48, 48, 48, 48, 48, 48,
                                                                        48, 48, 48, 48, 48, 48, 48, 48 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2026, 3, 6),
                                BrandString = "Intel(R) Core(TM) Ultra 7 270HX Plus",
                                ProcessorNumber = "7 270HX Plus",
                                EfficientCoreRatioTarget = 47,
                                ActiveECoreTargetSet = new List<uint> { 47, 47, 47, 47, 47, 47, 47, 47,
                                                                        47, 47, 47, 47 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2026, 3, 6),
                                BrandString = "Intel(R) Core(TM) Ultra 7 251HX Plus",
                                ProcessorNumber = "7 251HX Plus",
                                EfficientCoreRatioTarget = 47,
                                ActiveECoreTargetSet = new List<uint> { 47, 47, 47, 47, 47, 47, 47, 47,
                                                                        47, 47, 47, 47 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2024, 11, 15),
                                BrandString = "Intel(R) Core(TM) Ultra 9 275HX",
                                ProcessorNumber = "9 275HX",
                                EfficientCoreRatioTarget = 47,
                                ActiveECoreTargetSet = new List<uint> { 47, 47, 47, 47, 47, 47, 47, 47,
                                                                        47, 47, 47, 47, 47, 47, 47, 47 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2024, 11, 15),
                                BrandString = "Intel(R) Core(TM) Ultra 7 265HX",
                                ProcessorNumber = "7 265HX",
                                EfficientCoreRatioTarget = 47,
                                ActiveECoreTargetSet = new List<uint> { 47, 47, 47, 47, 47, 47, 47, 47,
                                                                        47, 47, 47, 47 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2024, 11, 15),
                                BrandString = "Intel(R) Core(TM) Ultra 7 255HX",
                                ProcessorNumber = "7 255HX",
                                EfficientCoreRatioTarget = 46,
                                ActiveECoreTargetSet = new List<uint> { 46, 46, 46, 46, 46, 46, 46, 46,
                                                                        46, 46, 46, 46 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2024, 11, 15),
                                BrandString = "Intel(R) Core(TM) Ultra 5 245HX",
                                ProcessorNumber = "5 245HX",
                                EfficientCoreRatioTarget = 46,
                                ActiveECoreTargetSet = new List<uint> { 46, 46, 46, 46, 46, 46, 46, 46 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                                new IsoProcessorValues
                                {
                                Timestamp = new DateTime(2024, 11, 15),
                                BrandString = "Intel(R) Core(TM) Ultra 5 235HX",
                                ProcessorNumber = "5 235HX",
                                EfficientCoreRatioTarget = 46,
                                ActiveECoreTargetSet = new List<uint> { 46, 46, 46, 46, 46, 46, 46, 46 },
                                PerECoreTvbTargetOffset1 = 1,
                                PerECoreTvbTargetTemp1 = 90,
                                SkuType = SKU_TYPE.Normal,
                                },
                            }
                        },
                    }
                },
                {
                    IsoType.IsoExtreme,
                    new Dictionary<KeyValuePair<ProcessorFamily, ProcessorModel>, List<IsoProcessorValues>>
                    {
                        {
                            new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeM),
                            new List<IsoProcessorValues>
                            {
                                // No records
                            }
                        },
                    }
                },
                {
                    IsoType.AiOptimizer,
                    new Dictionary<KeyValuePair<ProcessorFamily, ProcessorModel>, List<IsoProcessorValues>>
                    {
                        {
                            new KeyValuePair<ProcessorFamily, ProcessorModel>(ProcessorFamily.ArrowLake, ProcessorModel.ArrowLakeM),
                            new List<IsoProcessorValues>
                            {
                                // No records
                            }
                        },
                    }
                }
            };

        /// <summary>
        /// A mutable value type, so items read from the table are copies, and changing a copy does
        /// not change the table.
        /// </summary>
        public struct IsoProcessorValues
        {
            public DateTime Timestamp { get; set; }
            public uint PerformanceCoreRatioTarget { get; set; }
            public uint PerCoreRatioTarget { get; set; }
            public uint FavoredCoreRatioTarget { get; set; }
            public uint RingRatioTarget { get; set; }
            public uint PerCoreTvbTargetTemp1 { get; set; }
            public uint PerCoreTvbTargetTemp2 { get; set; }
            public uint PerCoreTvbTargetOffset1 { get; set; }
            public uint PerCoreTvbTargetOffset2 { get; set; }
            public uint PerECoreTvbTargetTemp1 { get; set; }
            public uint PerECoreTvbTargetTemp2 { get; set; }
            public uint PerECoreTvbTargetOffset1 { get; set; }
            public uint PerECoreTvbTargetOffset2 { get; set; }
            public uint FavoredCoreTvbTargetTemp1 { get; set; }
            public uint FavoredCoreTvbTargetTemp2 { get; set; }
            public uint FavoredCoreTvbTargetOffset1 { get; set; }
            public uint FavoredCoreTvbTargetOffset2 { get; set; }
            public IEnumerable<uint> ActivePCoreTargetSet { get; set; } // Can be a uint[n] array, or use .ToEnumerable on a uint
            public IEnumerable<uint> ActiveECoreTargetSet { get; set; } // Can be a uint[n] array, or use .ToEnumerable on a uint
            public uint EfficientCoreRatioTarget { get; set; }
            public uint FusedPL1Max { get; set; }
            public uint TargetPL1 { get; set; }
            public uint TargetPL2 { get; set; }
            public uint FusedIccMax { get; set; }
            public decimal VoltageOffset { get; set; }
            public decimal AVX2Offset { get; set; }
            public decimal AVX512Offset { get; set; }
            public string BrandString { get; set; }
            public string ProcessorNumber { get; set; } // Specifying this so that the processor number also matches without a brand name
            public bool IsOptimizedProcessor { get; set; }
            public bool ETVBDisable { get; set; }
            public bool TVBEnabled { get; set; }
            public IEnumerable<uint> TvbTargetTemp1Set { get; set; } // Can be a uint[n] array, or use .ToEnumerable on a uint
            public IEnumerable<uint> TvbTargetOffset1Set { get; set; } // Can be a uint[n] array, or use .ToEnumerable on a uint
            public IEnumerable<uint> TvbTargetTemp2Set { get; set; } // Can be a uint[n] array, or use .ToEnumerable on a uint
            public IEnumerable<uint> TvbTargetOffset2Set { get; set; } // Can be a uint[n] array, or use .ToEnumerable on a uint
            public SKU_TYPE SkuType { get; set; }

            /// <summary>
            /// base.Equals is ValueType.Equals, which compares the fields one by one. The
            /// IEnumerable members use their own Equals, which for arrays and lists is reference
            /// equality. Two records built with separate but identical arrays therefore compare
            /// unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is IsoProcessorValues))
                {
                    return false;
                }

                return base.Equals(obj);
            }

            /// <summary>
            /// Uses ValueType.GetHashCode, which stays consistent with the field-wise Equals above.
            /// </summary>
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Boxes obj2 and defers to Equals, so it has the same reference semantics for the
            /// sequence fields.
            /// </summary>
            public static bool operator ==(IsoProcessorValues obj1, IsoProcessorValues obj2)
            {
                return obj1.Equals(obj2);
            }

            public static bool operator !=(IsoProcessorValues obj1, IsoProcessorValues obj2)
            {
                return !obj1.Equals(obj2);
            }
        }

        /// <summary>
        /// Resolves each dependency from the IoC container and passes them to the main constructor
        /// in its parameter order.
        /// </summary>
        public ServiceInformation()
            : this(
                IoC.Resolve<IPlatformInformation>(),
                IoC.Resolve<ICpuidInfoAccess>(),
                IoC.Resolve<IIpfService>(),
                IoC.Resolve<IApplicationSettings>(),
                IoC.Resolve<ISPDAccess>())
        {
        }

        public ServiceInformation(
            IPlatformInformation platformInformation,
            ICpuidInfoAccess cpuidInfoAccess,
            IIpfService ipfService,
            IApplicationSettings appSettings,
            ISPDAccess spdAccess)
        {
            // Must come before ObtainCPUInfo and the static AppendServiceInfo, since both read the
            // static _platformInfo.
            _platformInfo = platformInformation;
            _spdAccess = spdAccess;
            _cpuidInfoAccess = cpuidInfoAccess;
            _ipfService = ipfService;
            _appSettings = appSettings;

            // Runs first because it sets processorBrandString, and the ISO lookup it performs
            // reads that field.
            var serviceInfoMap = ObtainCPUInfo();

            // When the connection is not OK, the map holds only the CPU entries, and the dynamic
            // dictionary stays empty.
            if (_ipfService.IpfStatus == IpfConnectionStatus.IPF_CONNECTION_OK)
            {
                // Adds the fixed watchdog flags to the map, plus a function that reads the running
                // state every time it is called.
                AppendWatchdogInfo(ref serviceInfoMap, ref dynamicServiceInformation);
                AppendPlatformInfo(ref serviceInfoMap);
                AppendServiceInfo(ref serviceInfoMap);
                AppendSpdInfo(ref serviceInfoMap);
            }

            // Stored only after every append step, so the field refers to the fully built map.
            serviceInformation = serviceInfoMap;
        }

        /// <summary>
        /// Returns the same brand string as ProcessorBrandString, and is null in the same cases.
        /// </summary>
        public string SystemHardwareFingerprint => processorBrandString;

        public string ProcessorBrandString => processorBrandString;

        /// <summary>
        ///     This is a ServiceInformation unit test hook. It is intended to have a minimal, self-contained connection with
        ///     Watchdog code and is particularly not intended to disturb the basic service information generation mechanism.
        /// </summary>
        /// <param name="info">The info.</param>
        public static void AppendWatchdogInfo(
            ref Dictionary<string, string> info,
            ref Dictionary<string, Func<string>> dynamicInfo)
        {
            // With a null map, nothing is written and the watchdog is never resolved.
            if (info != null)
            {
                var watchdog = IoC.Resolve<IWatchdogAccess>();

                info["WatchdogPresent"] = watchdog.WatchdogPresent.ToString();
                info["WatchdogFailed"] = watchdog.Failed.ToString();

                // The lambda captures the resolved watchdog, so Running is read when a caller
                // invokes it, not at construction.
                dynamicInfo["WatchdogRunning"] = () => watchdog.Running.ToString();
            }
        }

        public static void AppendPlatformInfo(ref Dictionary<string, string> info)
        {
            if (info != null)
            {
                var platformDetect = IoC.Resolve<IPlatformDetect>();

                info["IsIntegratedGraphicsPresent"] = platformDetect.IsiGfxPresent.ToString(CultureInfo.InvariantCulture);
            }
        }

        public Dictionary<string, string> ObtainCPUInfo()
        {
            var dict = new Dictionary<string, string>();

            var compatibility = _platformInfo.SystemCompatibilityFlags;
            // Cast to ulong so the value is stored as the numeric bit mask, not as enum names.
            dict["SystemCompatibilityFlags"] = ((ulong)compatibility).ToString();

            // Hardware is queried only when all five blocking flags are clear. Otherwise the
            // result holds just the SystemCompatibilityFlags key, and the brand string stays null.
            if (!compatibility.HasFlag(SystemCompatibility.IpfObsolete) &&
                !compatibility.HasFlag(SystemCompatibility.IpfNotInstalled) &&
                !compatibility.HasFlag(SystemCompatibility.IpfDisabled) &&
                !compatibility.HasFlag(SystemCompatibility.NotOverclockable) &&
                !compatibility.HasFlag(SystemCompatibility.RebootRequired))
            {
                // An exception here is logged, and the keys already written stay in the map. Every
                // later key in the block, including the ISO keys, is missing.
                try
                {
                    dict["IsUnlockedPart"] = _platformInfo.IsUnlockedPart.ToString();
                    if (_platformInfo.IsUnlockedPart)
                    {
                        // Written only for unlocked parts, so readers must expect this key to be
                        // absent.
                        dict["NumAllowedOCTurboBins"] = _platformInfo.NumAllowedOCTurboBins.ToString();
                    }

                    dict["NumPhysicalCpuPCores"] = _platformInfo.NumPhysicalPCores.ToString();
                    // Counts distinct LogicalCoreIndex values among cores whose Arch is Core. For
                    // example, two such cores with index 0 and one with index 1 give "2".
                    dict["NumLogicalCpuCores"] = _platformInfo.Cores.Where(x => x.Arch == CoreArchitecture.Core).Select(x => x.LogicalCoreIndex).Distinct().Count().ToString();
                    dict["NumPhysicalCpuECores"] = _platformInfo.NumPhysicalECores.ToString();
                    dict["NumFrequencyPoints"] = _platformInfo.ProcessorConstants.MemoryFrequencyPointsCount.ToString();
                    dict["ProcessorFamily"] = _platformInfo.ProcessorFamily.ToString();
                    dict["ProcessorModel"] = _platformInfo.ProcessorModel.ToString();
                    // Carries the same value as IsUnlockedPart, under a second key.
                    dict["TurboOverclockable"] = _platformInfo.IsUnlockedPart.ToString();
                    dict["MicrocodeUpdate"] = _platformInfo.MicrocodeUpdate.ToString();
                    dict["EistIsEnabled"] = _platformInfo.EistIsEnabled.ToString();
                    dict["TurboIsEnabled"] = _platformInfo.TurboIsEnabled.ToString();
                    dict["OverclockingIsEnabled"] = _platformInfo.OverclockingIsEnabled.ToString();
                    dict["IsEngineeringSample"] = _platformInfo.IsEngineeringSample.ToString();
                    dict["FavoredCoreSupported"] = _platformInfo.FavoredCoreSupported.ToString();
                    dict["HwpEnabled"] = _platformInfo.HwpEnabled.ToString();
                    dict["FIVRSupported"] = _platformInfo.ProcessorConstants.SupportsFIVR.ToString();
                    dict["IsClient"] = _platformInfo.ProcessorConstants.IsClient.ToString();
                    dict["IsVFCurveSupported"] = _platformInfo.ProcessorConstants.SupportsVFCurve.ToString();
                    dict["MaxMemoryFrequencyPoints"] = _platformInfo.MaxMemoryFrequencyPoints.ToString();
                    dict["MaxMemoryChannels"] = _platformInfo.MaxMemoryChannels.ToString();

                    // CPUID leaf 1 returns the ECX and EDX feature bits, which
                    // SetProcessorFeatureFlags decodes below.
                    var info = _cpuidInfoAccess.GetCpuidInfo(0, CpuIdLeaf.Leaf01, 0);
                    var mailboxAccess = IoC.Resolve<IOcMailboxAccess>();
                    dict["NumMemoryChannels"] = mailboxAccess.ReadMailboxValue(OcMailboxAccess.NumMemoryChannels, true).ToString();
                    // bool.TrueString and bool.FalseString give the same "True" and "False" text
                    // that ToString does for the other flags.
                    dict["ProcessorIsHybrid"] = _platformInfo.IsHybridArchitecture ? bool.TrueString : bool.FalseString;
                    dict["AVXIsDisabled"] = _platformInfo.IsAVXDisabled ? bool.TrueString : bool.FalseString;
                    dict["AVX512IsDisabled"] = _platformInfo.IsAVX512Disabled ? bool.TrueString : bool.FalseString;
                    dict["UnderVoltProtectionIsEnabled"] = _platformInfo.IsUnderVoltProtectionEnabled ? bool.TrueString : bool.FalseString;

                    CpuIdWrapper.SetProcessorFeatureFlags(info, out var instructions, out var ecxFlags, out var edxFlags);
                    // The ECX text has its leading separator stripped, while the EDX text keeps
                    // its own. So the EDX flags follow the ECX flags joined by ", ".
                    dict["FeatureFlags"] = GetEcxFlags(ecxFlags) + GetEdxFlags(edxFlags);
                    dict["InstructionSets"] = GetProcessorInstructions(instructions);

                    // Must be set before ObtainISOInfo at the end of this block, because
                    // IsIsoSupported reports no support while the brand string is null.
                    processorBrandString = _cpuidInfoAccess.GetBrandString();
                    dict["BrandString"] = processorBrandString;

                    // Obtain OC RatioSupported
                    var iaCoreOCEnable = mailboxAccess.RatioSupported(MailboxDomain.IA_Core);
                    dict["ProcessorIACoreOCEnabled"] = iaCoreOCEnable.ToString();

                    var clrOCEnable = mailboxAccess.RatioSupported(MailboxDomain.CLR);
                    dict["ProcessorClrOCEnabled"] = clrOCEnable.ToString();

                    var ragtimeOCEnable = mailboxAccess.RatioSupported(MailboxDomain.Ragtime);
                    dict["ProcessorGfxOCEnabled"] = ragtimeOCEnable.ToString();

                    // Obtain FCRO and ISO Support
                    ObtainISOInfo(dict);
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception reading cpu info");
                }

                // Outside the try, so a failure while reading or serializing the cores is not
                // caught here and propagates to the constructor.
                var serializableCores = _platformInfo.Cores.ToList();

                var sSerializedCpuCores = XmlSerializationHelper.SerializeToXml(serializableCores);
                dict["SerializedPlatformCores"] = sSerializedCpuCores;
            }

            return dict;
        }

        /// <summary>
        /// Writes five keys. Only the Iso type honours allowMobile, while IsoExtreme and
        /// AiOptimizer always exclude mobile records. The optimized-processor result is kept only
        /// for Iso.
        /// </summary>
        private void ObtainISOInfo(Dictionary<string, string> dict, bool allowMobile = false)
        {
            var isoSupport = IsIsoSupported(IsoType.Iso, out var fcroOffset, out var isOptimizedProcessor, allowMobile);
            dict["FusedCoreRatioOffset"] = fcroOffset.ToString();
            dict["IsOptimizedProcessor"] = isOptimizedProcessor.ToString();
            dict["IsIsoSupported"] = isoSupport.ToString();

            var isoSupportExtreme = IsIsoSupported(IsoType.IsoExtreme, out var isoExtremeFcroOffset, out _, allowOnMobile: false);
            dict["IsIsoSupportedExtreme"] = isoSupportExtreme.ToString();

            dict["FusedCoreRatioOffsetExtreme"] = isoExtremeFcroOffset.ToString();

            var isAiOptSupported = IsIsoSupported(IsoType.AiOptimizer, out _, out _, allowOnMobile: false);
            dict["IsIsoSupportedAiOptimizer"] = isAiOptSupported.ToString();
        }

        /// <summary>
        ///     Checks ISO support again, this time also allowing mobile processors.
        /// </summary>
        public void CheckForIsoSupportWithRegistryKey()
        {
            // Rewrites the ISO keys in the stored dictionary. Callers already holding the map from
            // GetServiceInformation see the new values, because it is the same instance. With a
            // null brand string, all of them are written as false or 0.
            ObtainISOInfo(serviceInformation, allowMobile: true);
        }

        /// <summary>
        /// Updates the value for isoType in the ServiceInformation
        /// </summary>
        public void UpdateIsoSupport(IsoType isoType, bool isoEnabled)
        {
            // The key comes from the ToServiceInformationKey extension. The value overwrites an
            // existing entry, or adds one if none exists.
            var serviceInfoKey = isoType.ToServiceInformationKey();
            serviceInformation[serviceInfoKey] = isoEnabled.ToString();
        }

        /// <summary>
        /// Turns compatibility flags into readable messages, and returns an empty list when no flag
        /// is set.
        /// </summary>
        public List<string> GenerateFeatureIssueList()
        {
            var list = new List<string>();

            var compatibility = _platformInfo.SystemCompatibilityFlags;

            if ((long)compatibility != 0)
            {
                // The first three branches exclude one another in this order. For example,
                // IpfObsolete together with RebootRequired yields only the upgrade message, and
                // the checks in the final else are skipped.
                if (compatibility.HasFlag(SystemCompatibility.IpfObsolete))
                {
                    var minIpfVersion = _platformInfo.GetMinSupportedIpfVersion;
                    // Puts the minimum supported version string into the message text.
                    list.Add("Unsupported IPF version installed on system. Please upgrade IPF to version " + minIpfVersion + " or later.");
                }
                else if (compatibility.HasFlag(SystemCompatibility.IpfNotInstalled) || compatibility.HasFlag(SystemCompatibility.IpfDisabled))
                {
                    list.Add("IPF not properly installed or running");
                }
                else if (compatibility.HasFlag(SystemCompatibility.RebootRequired))
                {
                    list.Add("A system reboot is required for IPF to function properly. Please reboot your system before using XTU.");
                }
                else
                {
                    if (compatibility.HasFlag(SystemCompatibility.UnknownProcessor))
                    {
                        list.Add("Unable to completely test for compatibility issues");
                    }

                    // The combined message appears only when a Verify flag is set and neither
                    // unpatchable flag is. For example, VerifyBios with BiosUnpatchable falls into
                    // the else and yields only the BIOS unpatchable message.
                    if ((compatibility.HasFlag(SystemCompatibility.VerifyBios) ||
                         compatibility.HasFlag(SystemCompatibility.VerifyOs) ||
                         compatibility.HasFlag(SystemCompatibility.VerifyUndervoltProtection)) &&
                        !compatibility.HasFlag(SystemCompatibility.BiosUnpatchable) &&
                        !compatibility.HasFlag(SystemCompatibility.WindowsUnpatchable))
                    {
                        list.Add("Need to have the latest BIOS, Windows patches, and have Undervolt Protection enabled in BIOS");
                    }
                    else
                    {
                        if (compatibility.HasFlag(SystemCompatibility.BiosUnpatchable))
                        {
                            list.Add("BIOS unpatchable for undervolt protection");
                        }

                        if (compatibility.HasFlag(SystemCompatibility.WindowsUnpatchable))
                        {
                            list.Add("Windows version unpatchable for undervolt protection");
                        }
                    }

                    // This check and the two below run regardless of the Verify outcome, so
                    // several messages can build up.
                    if (compatibility.HasFlag(SystemCompatibility.VbsPresent))
                    {
                        list.Add("Virtualization-based security using hardware virtualization and hypervisor");
                    }

                    if (compatibility.HasFlag(SystemCompatibility.UnsupportedProcessor))
                    {
                        list.Add("Processor not supported");
                    }

                    if (compatibility.HasFlag(SystemCompatibility.NotOverclockable))
                    {
                        list.Add("This system is not capable of overclocking. Please check that your CPU and motherboard both support overclocking.");
                    }
                }
            }

            return list;
        }

        private void AppendSpdInfo(ref Dictionary<string, string> info)
        {
            // Wraps each slot in SerializableSPDSlot before XML serialization. Unlike the other
            // append methods, it has no null check on info.
            var serializableSlots = new List<SerializableSPDSlot>(_spdAccess.Slots.Select(x => new SerializableSPDSlot(x)));

            var serializedSpd = XmlSerializationHelper.SerializeToXml(serializableSlots);
            info["SerializedSpd"] = serializedSpd;
        }

        /// <summary>
        /// Returns true when a table record for this ISO type and the current (family, model)
        /// matches the brand string. The out values are set to false and 0 first, so every early
        /// exit or caught exception reports no support.
        /// </summary>
        private bool IsIsoSupported(IsoType isoType, out uint coreRatioOffset, out bool isOptimizedProcessor, bool allowOnMobile = false)
        {
            bool isoIsSupported = false;
            coreRatioOffset = 0;
            isOptimizedProcessor = false;

            var processorBrand = processorBrandString;
            Log.LogInformation($"Checking ISO for brand string {processorBrand}, {isoType}");

            try
            {
                if (processorBrand != null)
                {
                    // The table is consulted only for unlocked parts whose constants report
                    // SupportsSpeedOptimizer. Any other processor gets false without a lookup.
                    if (_platformInfo.IsUnlockedPart && _platformInfo.ProcessorConstants.SupportsSpeedOptimizer)
                    {
                        Log.LogInformation($"ISO: Checking table for {_platformInfo.ProcessorDesignation.Key} {_platformInfo.ProcessorDesignation.Value}");

                        // The key must equal the ProcessorDesignation pair exactly. KeyValuePair
                        // compares its family and model fields for equality.
                        if (IsoProcessorVariantList[isoType].ContainsKey(_platformInfo.ProcessorDesignation))
                        {
                            foreach (var isoProcessorValues in IsoProcessorVariantList[isoType][_platformInfo.ProcessorDesignation])
                            {
                                Log.LogInformation("ISO: Check record " + isoProcessorValues.BrandString);

                                // Checking for matches of processor name and suffix only rather than entire brand string
                                var index = processorBrand.IndexOf(isoProcessorValues.ProcessorNumber, StringComparison.OrdinalIgnoreCase);
                                // Matches when the processor number is found ignoring case and is
                                // followed by the end of the string or a non-alphanumeric
                                // character. For example, "7 100K" matches "Brand 7 100K" but not
                                // "Brand 7 100KF". It does match "Brand 7 100K Plus", because a
                                // space follows it, so a shorter number listed earlier can claim a
                                // longer model's brand string.
                                if (index >= 0 && (processorBrand.Length == (index + isoProcessorValues.ProcessorNumber.Length) || (processorBrand.Length > (index + isoProcessorValues.ProcessorNumber.Length) && !Char.IsLetterOrDigit(processorBrand[index + isoProcessorValues.ProcessorNumber.Length]))))
                                {
                                    // Mobile records count only when allowOnMobile is true.
                                    // Otherwise the match is rejected without setting the out
                                    // values.
                                    if (allowOnMobile || isoProcessorValues.SkuType != SKU_TYPE.Mobile)
                                    {
                                        isoIsSupported = true;
                                        coreRatioOffset = isoProcessorValues.PerformanceCoreRatioTarget;
                                        isOptimizedProcessor = isoProcessorValues.IsOptimizedProcessor;
                                        Log.LogInformation("ISO: Matching BrandString found :{0}.", processorBrandString);
                                    }
                                    // Stops at the first textual match even when the mobile filter
                                    // rejected it, so later records are never checked.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError($"Exception caught while checking for ISO support: {e}");
            }

            return isoIsSupported;
        }

        /// <summary>
        /// Resolves the watchdog on each call, so the answer reflects its current state.
        /// </summary>
        public bool IsWatchdogRunning()
        {
            var watchdog = IoC.Resolve<IWatchdogAccess>();

            return watchdog.Running;
        }

        public bool GetXtuRebootOption(XtuRebootOption rebootOption)
        {
            // Only KeepVoltageOverridesAdaptive is handled. Any other option is logged and then
            // throws NotImplementedException.
            if (rebootOption == XtuRebootOption.KeepVoltageOverridesAdaptive)
            {
                return _appSettings.KeepVoltageOverridesAdaptive;
            }

            Log.LogError("GetXtuRebootOption XtuRebootOption [" + rebootOption + "] has not been implemented");
            throw new NotImplementedException();
        }

        public void SetXtuRebootOption(XtuRebootOption rebootOption, bool val)
        {
            // Writes through to the application settings, and like the getter accepts only
            // KeepVoltageOverridesAdaptive.
            if (rebootOption == XtuRebootOption.KeepVoltageOverridesAdaptive)
            {
                _appSettings.KeepVoltageOverridesAdaptive = val;
            }
            else
            {
                Log.LogError("SetXtuRebootOption XtuRebootOption [" + rebootOption + "] has not been implemented");
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes by the caller alter this object's
        /// state.
        /// </summary>
        public Dictionary<string, string> GetServiceInformation()
        {
            return serviceInformation;
        }

        /// <summary>
        /// Each value is a function, and calling it gives the current reading rather than a stored
        /// one.
        /// </summary>
        public Dictionary<string, Func<string>> GetDynamicServiceInformation()
        {
            return dynamicServiceInformation;
        }

        /// <summary>
        /// Lists every enum member whose bits are all set in instructions, in Enum.GetValues order,
        /// and renames the two SSE4 members. For example, SSE41 plus one member X first builds ",
        /// SSE4.1, X", and removing the first two characters gives "SSE4.1, X".
        /// </summary>
        private static string GetProcessorInstructions(CpuIdWrapper.ProcessorInstructionSets instructions)
        {
            var sb = new StringBuilder();
            foreach (CpuIdWrapper.ProcessorInstructionSets instruction in Enum.GetValues(typeof(CpuIdWrapper.ProcessorInstructionSets)))
            {
                if ((instructions & instruction) == instruction)
                {
                    switch (instruction)
                    {
                        case CpuIdWrapper.ProcessorInstructionSets.SSE41:
                            sb.Append(", " + "SSE4.1");
                            break;
                        case CpuIdWrapper.ProcessorInstructionSets.SSE42:
                            sb.Append(", " + "SSE4.2");
                            break;
                        default:
                            sb.Append(", " + instruction);
                            break;
                    }
                }
            }

            if (sb.Length > 2)
            {
                sb.Remove(0, 2);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps the leading ", " on purpose, so that appending this text after the ECX list in
        /// ObtainCPUInfo supplies the separator. Pse36 is renamed to "PSE-36".
        /// </summary>
        private static string GetEdxFlags(CpuIdWrapper.EdxProcessorFeatureFlags edxFlags)
        {
            var sb = new StringBuilder();
            foreach (CpuIdWrapper.EdxProcessorFeatureFlags edxFlag in Enum.GetValues(typeof(CpuIdWrapper.EdxProcessorFeatureFlags)))
            {
                if ((edxFlags & edxFlag) == edxFlag)
                {
                    switch (edxFlag)
                    {
                        case CpuIdWrapper.EdxProcessorFeatureFlags.Pse36:
                            sb.Append(", " + "PSE-36");
                            break;
                        default:
                            sb.Append(", " + edxFlag);
                            break;
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The switch has only a default case, so every set flag is written under its enum name.
        /// The leading separator is removed, as in GetProcessorInstructions.
        /// </summary>
        private static string GetEcxFlags(CpuIdWrapper.EcxProcessorFeatureFlags ecxFlags)
        {
            var sb = new StringBuilder();
            foreach (CpuIdWrapper.EcxProcessorFeatureFlags ecxFlag in Enum.GetValues(typeof(CpuIdWrapper.EcxProcessorFeatureFlags)))
            {
                if ((ecxFlags & ecxFlag) == ecxFlag)
                {
                    switch (ecxFlag)
                    {
                        default:

                            sb.Append(", " + ecxFlag);
                            break;
                    }
                }
            }

            if (sb.Length > 2)
            {
                sb.Remove(0, 2);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Static, and it reads the static _platformInfo, so it depends on the constructor having
        /// assigned that field first. Each construction produces a new session GUID. ServiceVersion
        /// and ClientVersion both take the same VersionInformation.Version value.
        /// </summary>
        private static void AppendServiceInfo(ref Dictionary<string, string> info)
        {
            if (info != null)
            {
                info["ServiceSessionId"] = Guid.NewGuid().ToString();
                info["ServiceVersion"] = VersionInformation.Version;
                info["ClientVersion"] = VersionInformation.Version;
                info["ServiceInterfaceLevel"] = SERVICEINTERFACELEVEL;
                info["InstalledIpfVersion"] = _platformInfo.GetInstalledIpfVersion;
                info["MinSupportedIpfVersion"] = _platformInfo.GetMinSupportedIpfVersion;
                info["ProviderVersion"] = _platformInfo.GetProviderVersion;
            }
        }
    }
}
