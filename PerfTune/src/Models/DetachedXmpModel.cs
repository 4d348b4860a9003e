/*
 * Serves a fixed, in-memory set of XMP memory profiles through the IXmpModel interface, without
 * reading any device or service. The constructor fills one dictionary that maps seven profile keys
 * to their control lists, and every method reads only that dictionary. GetAvailableProfiles hands
 * out the keys, and a caller then passes a key's Id to GetControlsForProfile to get that profile's
 * controls, so the usual order is to list the profiles first and then look one up. ApplyProfile
 * accepts tuning requests but never reads them and never changes the stored values, so reads after
 * an apply return the same numbers as before it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BravaRex.Common.SoftwareInformation.Structure.StressTestProfiles;
using PerfTune.Models.Common;
using XtuService.BIOS.Structure;
using static BravaRex.Common.ControlIdHelper;
using XtuService.Configuration;
using XtuService.Configuration.Structure;
using PerfTune.DataTypes;
using BravaRex.Common;
using PerfTune.FrameWork;
using BravaRex.Common.GameWrapper;

namespace PerfTune.Models
{
    /// <summary>
    /// Implements IXmpModel entirely from constants, so a caller holding this model gets the same
    /// answers on any machine. Each instance builds its own dictionary, lists and control objects
    /// in the constructor, so two instances share no lists or control objects, and editing one
    /// instance's data does not change the other's. Every member returns synchronously and raises
    /// no events. The seven profiles cover two slot pairs, {0, 1} and {2, 3}, and each of the Ids 0
    /// to 6 appears exactly once. GetControlsForProfile relies on that, because it matches on Id
    /// alone.
    /// </summary>
    internal class DetachedXmpModel : IXmpModel
    { 
        /// <summary>
        /// Maps each profile key to its control list. The constructor fills it once, and nothing in
        /// this class adds, removes or replaces entries afterwards, so its contents stay fixed for
        /// the life of the instance. No lookup here uses the dictionary's hashing:
        /// GetControlsForProfile scans the pairs by the key's Id, and GetAvailableProfiles only
        /// exposes the keys. The keys' equality rules therefore matter only during construction,
        /// where the collection initializer calls Add for each pair, and Add throws
        /// ArgumentException if two keys compare equal.
        /// </summary>
        Dictionary<XmpProfileKey, List<XmpControlInfo>> _profiles;
        /// <summary>
        /// Builds every profile up front, with no parameters and no lazy loading, so after
        /// construction the three interface methods can run in any order without further setup.
        /// Each of the seven lists holds thirteen controls in the same order: Speed, then VDD, then
        /// four PrimaryTiming rows (tCWL, tRCD, tRP, tFAW), then seven SecondaryTiming rows (tRAS
        /// through tRRD_S). A caller that indexes by position therefore finds the same kind of
        /// control at the same index in every profile. For example, index 8 is tRFC1 in all seven
        /// lists, and index 12 is always tRRD_S.
        /// </summary>
        public DetachedXmpModel()
        {
            // Each control carries two ids in ControlIds, a small one and a large one. In the Id 0
            // profile, Speed is {0, 1000} and tRRD_S is {12, 1012}. Id 3 runs from {26, 1033} to
            // {38, 1045}, and Id 5 ends at {64, 1071}. The Id 2 list reuses Id 1's pairs, {13,
            // 1020} through {25, 1032}. Id 6 uses its own block, {513, 51020} through {525,
            // 51032}, and every Value in it is zero. The Performance and Extreme rows are ReadOnly
            // true, and both User Profile names are ReadOnly false. Every Value sits at or below
            // its MaxValue, for example Speed 1600 against 5000 and VDD 1.35 against 2.
            _profiles = new Dictionary<XmpProfileKey, List<XmpControlInfo>>
            {
                {
                    new XmpProfileKey() { Name = "Performance Profile", Number = 1, Slots = new List<int> { 0, 1 }, Id = 0 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 0, 1000 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 1600, MaxValue = 5000, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 1, 1001 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 1.35m, MaxValue = 2, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 2, 1002 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 15, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 3, 1003 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 17, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 4, 1004 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 17, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 5, 1005 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 17, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 6, 1006 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 12, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 7, 1007 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 13, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 8, 1008 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 9, 1009 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 10, 1010 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 11, 1011 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 10, MaxValue = 14, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 12, 1012 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 12, MaxValue = 22, ReadOnly = true, Description = "Some control thing."}
                    }
                },
                {
                    new XmpProfileKey() { Name = "Extreme Profile", Number = 2, Slots = new List<int> { 0, 1 }, Id = 1 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 13, 1020 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 1501, MaxValue = 5000, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 14, 1021 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 1.35m, MaxValue = 2, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 15, 1022 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 15, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 16, 1023 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 15, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 17, 1024 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 16, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 18, 1025 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 16, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 19, 1026 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 13, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 20, 1027 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 14, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 21, 1028 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 22, 1029 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 23, 1030 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 24, 1031 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 10, MaxValue = 14,ReadOnly = true, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 25, 1032 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 12, MaxValue = 22, ReadOnly = true, Description = "Some control thing."}
                    }
                },
                {
                    new XmpProfileKey() { Name = "User Profile 1", Number = 2, Slots = new List<int> { 0, 1 }, Id = 2 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 13, 1020 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 1501, MaxValue = 5000, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 14, 1021 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 1.35m, MaxValue = 2, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 15, 1022 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 15, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 16, 1023 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 15, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 17, 1024 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 16, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 18, 1025 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 16, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 19, 1026 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 13, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 20, 1027 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 14, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 21, 1028 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 180, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 22, 1029 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 180, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 23, 1030 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 180, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 24, 1031 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 10, MaxValue = 14,ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 25, 1032 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 12, MaxValue = 22, ReadOnly = false, Description = "Some control thing."}
                    }
                },
                {
                    new XmpProfileKey() { Name = "User Profile 2", Number = 22, Slots = new List<int> { 0, 1 }, Id = 6 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 513, 51020 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 0, MaxValue = 5000, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 514, 51021 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 0.0m, MaxValue = 2, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 515, 51022 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 0, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 516, 51023 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 0, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 517, 51024 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 0, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 518, 51025 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 0, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 519, 51026 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 0, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 520, 51027 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 0, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 521, 51028 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 0, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 522, 51029 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 0, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 523, 51030 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 0, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 524, 51031 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 0, MaxValue = 14,ReadOnly = false, Description = "Some control thing."},
						new XmpControlInfo() { ControlIds = new List<uint>() { 525, 51032 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 0, MaxValue = 22, ReadOnly = false, Description = "Some control thing."}
                    }
                },
                {
                    new XmpProfileKey() { Name = "Performance Profile", Number = 1, Slots = new List<int> { 2, 3 }, Id = 3 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 26, 1033 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 1600, MaxValue = 5000, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 27, 1034 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 1.35m, MaxValue = 2, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 28, 1035 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 15, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 29, 1036 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 17, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 30, 1037 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 17, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 31, 1038 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 17, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 32, 1039 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 12, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 33, 1040 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 13, MaxValue = 30, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 34, 1041 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 35, 1042 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 36, 1043 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 37, 1044 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 10, MaxValue = 14, ReadOnly = true, Description = "Some control thing." },
                        new XmpControlInfo() { ControlIds = new List<uint>() { 38, 1045 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 12, MaxValue = 22, ReadOnly = true, Description = "Some control thing."}
                    }
                },
                {
                    new XmpProfileKey() { Name = "Extreme Profile", Number = 2, Slots = new List<int> { 2, 3 }, Id = 4 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 39, 1046 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 1501, MaxValue = 5000, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 40, 1047 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 1.35m, MaxValue = 2, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 41, 1048 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 15, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 42, 1049 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 15, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 43, 1050 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 16, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 44, 1051 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 16, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 45, 1052 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 13, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 46, 1053 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 14, MaxValue = 30, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 47, 1054 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 48, 1055 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 49, 1056 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 180, MaxValue = 500, ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 50, 1057 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 10, MaxValue = 14,ReadOnly = true, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 51, 1058 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 12, MaxValue = 22, ReadOnly = true, Description = "Some control thing."}
                    }
                },
                {
                    new XmpProfileKey() { Name = "User Profile 1", Number = 2, Slots = new List<int> { 2, 3 }, Id = 5 },
                    new List<XmpControlInfo>
                    {
                        new XmpControlInfo() { ControlIds = new List<uint>() { 52, 1059 }, XmpControlType = XmpControls.Speed, Group= XmpControlGroup.Frequency, Name = "Speed", Value = 1501, MaxValue = 5000, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 53, 1060 }, XmpControlType = XmpControls.Vdd, Group= XmpControlGroup.Voltage, Name = "VDD", Value = 1.35m, MaxValue = 2, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 54, 1061 }, XmpControlType = XmpControls.TCL, Group= XmpControlGroup.PrimaryTiming, Name = "tCWL", Value = 15, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 55, 1062 }, XmpControlType = XmpControls.RCD, Group= XmpControlGroup.PrimaryTiming, Name = "tRCD", Value = 15, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 56, 1063 }, XmpControlType = XmpControls.RP, Group= XmpControlGroup.PrimaryTiming, Name = "tRP", Value = 16, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 57, 1064 }, XmpControlType = XmpControls.tFAW, Group= XmpControlGroup.PrimaryTiming, Name = "tFAW", Value = 16, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 58, 1065 }, XmpControlType = XmpControls.RAS, Group= XmpControlGroup.SecondaryTiming, Name = "tRAS", Value = 13, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 59, 1066 }, XmpControlType = XmpControls.RC, Group= XmpControlGroup.SecondaryTiming, Name = "tRC", Value = 14, MaxValue = 30, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 60, 1067 }, XmpControlType = XmpControls.RFC1, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC1", Value = 180, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 61, 1068 }, XmpControlType = XmpControls.RFC2, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC2", Value = 180, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 62, 1069 }, XmpControlType = XmpControls.RFC4, Group= XmpControlGroup.SecondaryTiming, Name = "tRFC4", Value = 180, MaxValue = 500, ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 63, 1070 }, XmpControlType = XmpControls.tRRD_L, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_L", Value = 10, MaxValue = 14,ReadOnly = false, Description = "Some control thing."},
                        new XmpControlInfo() { ControlIds = new List<uint>() { 64, 1071 }, XmpControlType = XmpControls.tRRD_S, Group= XmpControlGroup.SecondaryTiming, Name = "tRRD_S", Value = 12, MaxValue = 22, ReadOnly = false, Description = "Some control thing."}
                    }
                },
            };
        }
        #region IXmpModel implementation
        /// <summary>
        /// Takes pairs of uint ids, like those in ControlIds, with decimal values, and returns a
        /// result object. The argument is never enumerated, so a null, empty or repeated-id
        /// sequence is handled exactly like any other, and no exception comes from it here. Because
        /// the stored XmpControlInfo objects are never touched, a later GetControlsForProfile call
        /// still reports the constructor's values. For example, Speed stays 1600 for Id 0 even if
        /// the request carried 1800 for id 0 or 1000.
        /// </summary>
        public PerfTune.Models.Common.XmpTuningRequestResult ApplyProfile(IEnumerable<KeyValuePair<uint, decimal>> controlsToTune)
        {
            // Builds a new result on every call from the same two constants, true and an empty
            // string, whatever the input. No path through this method returns anything else, so
            // callers that branch on the result always take the same branch when this model is in
            // use.
            return new PerfTune.Models.Common.XmpTuningRequestResult(true, "");
        }

        /// <summary>
        /// Lists every profile the constructor built, seven keys in all. Three names each appear
        /// twice with the same Number but different Slots and Id. For example, Performance Profile
        /// has slots {0, 1} with Id 0 and slots {2, 3} with Id 3, and User Profile 1 has Id 2 and
        /// Id 5. Callers therefore need Id, not Name or Number, to tell entries apart and to pass
        /// to GetControlsForProfile. Dictionary does not promise an enumeration order, so code that
        /// displays or picks profiles by position should not depend on the order they arrive in.
        /// </summary>
        public IEnumerable<XmpProfileKey> GetAvailableProfiles()
        {
            // Returns the dictionary's live key collection rather than a copy, so each enumeration
            // walks the keys as they are at that moment. Since this class never changes the
            // dictionary after construction, every enumeration yields the same seven keys. No
            // sorting or filtering happens here, so a profile whose Values are all zero, Id 6, is
            // listed alongside the others.
            return _profiles.Keys;
        }

        /// <summary>
        /// Finds the control list for a profile Id by a linear scan of the seven pairs, comparing
        /// only Key.Id; Slots, Name and Number play no part. The valid ids in this data are 0
        /// through 6, each held by one profile. For example, id 5 gives the User Profile 1 controls
        /// for slots {2, 3}, and id 6 gives User Profile 2, whose thirteen Values are all zero.
        /// </summary>
        public IEnumerable<XmpControlInfo> GetControlsForProfile(int id)
        {
            // When no key matches, FirstOrDefault yields default(KeyValuePair), whose Value is
            // null. An unknown id such as 7 or -1 therefore returns null rather than an empty
            // sequence or an exception, so callers must check for null before enumerating. When a
            // match exists, the stored List itself comes back typed as IEnumerable, not a copy. A
            // caller that casts it back to a list and edits it changes what later calls for that
            // id return. If two keys ever shared an Id, the first one in enumeration order would
            // win.
            return _profiles.Where(x => x.Key.Id == id).FirstOrDefault().Value;
        }
        #endregion
    }
}
