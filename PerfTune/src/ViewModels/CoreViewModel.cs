/*
 * Presents one processor core as a bindable tile model. The constructor picks the P-core or E-core
 * control-id table by prefix, finds this core's tuning controls and live monitors by id, and wraps
 * each control in a CoreControlViewModel exposed through a named property. Change events from the
 * controls recompute IsModified and IsParked and raise ValuesUpdated. Monitor events feed the
 * frequency, voltage and temperature properties and, when shading is on, recolor the tile from a
 * fixed brush scale. Once the tile is selected, the ratio commands and arrow keys step the ratio
 * control's proposed value through its possible values via the tuning manager; the first press
 * only selects the tile.
 */
using Intel.Overclocking.SDK.Profile;
using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTuneCommon.DataClasses;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PerfTuneCommon;
using PerfTune.Views;
using Intel.Overclocking.SDK.ServiceInfo;

namespace PerfTune.ViewModels
{
    public class CoreViewModel : INotifyPropertyChanged, ICoreViewModel
    {
        /// <summary>
        /// Raised after any watched tuning control or the TVB control reports new values. It fires
        /// after IsModified, IsParked or IsTvbEnabled have been refreshed, so listeners read
        /// updated state. It carries no arguments.
        /// </summary>
        public event Action ValuesUpdated;

        #region Constructor

        /// <summary>
        /// index selects this core's entry in every control-id and monitor-id list, so it must be a
        /// valid position in each of them. A coreTypePrefix of "P" picks the performance-core
        /// control table and any other value picks the efficient-core table, but monitors are
        /// looked up only for "P" or "E".
        /// </summary>
        public CoreViewModel(IManualTuningManager mtm, IMonitoringManager monitoringManager, int index, string coreTypePrefix, CoreTileProperties.CoreTileSize tileSize)
        {
            this.Prefix = coreTypePrefix;
            this.Index = index;
            TileProperties = new CoreTileProperties(tileSize);
            PropertyChangesCauseProposals = true;
            _mtm = mtm;
            // The control list is fetched once and searched by string id for every lookup below.
            // The ids in the tables are uints, so each one is compared through ToString().
            var mtmControls = mtm.GetControls();

            // The comparison is exact and case-sensitive, so "p" would get the efficient-core
            // table and no monitors. Both tables list the ratio-limit ids first, and the [0]
            // lookup below depends on that.
            controlGroupList = coreTypePrefix == "P" ? pCoreControlList : eCoreCoreControlList;

            // Read once here, so later changes to the processor setting are not reflected in this
            // property.
            IsUndervoltProtected = ServiceInfoLibrary.Instance.Processor.IsUnderVoltProtectionEnabled();


            // The root control is this core's ratio-limit control, and the increment and decrement
            // commands step it directly.
            var rootCtrl = mtmControls.Where(x => x.Id == controlGroupList[0][index].ToString()).FirstOrDefault();

            if(rootCtrl != null)
            {
                _control = rootCtrl;
            }
            else
            {
                // Construction continues without a root control. The loop below will also log the
                // same id as missing, and the ratio commands return without doing anything.
                Log.LogError($"Could not find control for {coreTypePrefix}-Core {index}");
            }

            // Walks the nine id lists in table order and takes element index from each. Each found
            // control is routed by its SubCategory2 name to one child view model. A control with
            // no SubCategory2 is logged the same way as a missing one.
            foreach (IReadOnlyList<uint> controlList in controlGroupList)
            {
                var ctrl = mtmControls.Where(x => x.Id == controlList[index].ToString()).FirstOrDefault();

                if (ctrl != null && ctrl.SubCategory2 != null)
                {
                    // Dictionary.Add throws if two of this core's controls share a SubCategory2,
                    // so those names must be unique per core.
                    tuningControls.Add(ctrl.SubCategory2, ctrl);


                    // Every found control feeds _control_OnUpdateValues, whatever its category,
                    // which keeps IsModified covering all of them.
                    ctrl.OnUpdateValues += _control_OnUpdateValues;

                    // P-core and E-core controls use different SubCategory2 names, so each case
                    // pairs the two names that fill the same property. An unknown name is logged,
                    // but its control stays in tuningControls and stays subscribed.
                    switch (ctrl.SubCategory2)
                    {
                        case "RatioLimit":
                        case "EfficientCoreRatioLimit":
                            Ratio = new CoreControlViewModel(ctrl, index, _mtm);
                            // The favored-core and enabled flags are taken only from the ratio
                            // control, and only once, at construction.
                            IsFavoredCore = ctrl.IsFavoredCore;
                            IsEnabled = ctrl.IsEnabled;
                            break;
                        case "VoltageOverride":
                        case "EfficientCoreVoltageOverride":
                            VoltageOverride = new CoreControlViewModel(ctrl, index, _mtm);
                            break;
                        case "VoltageOffset":
                        case "EfficientCoreVoltageOffset":
                            VoltageOffset = new CoreControlViewModel(ctrl, index, _mtm);
                            break;
                        case "VoltageMode":
                        case "EfficientCoreVoltageMode":
                            VoltageMode = new CoreControlViewModel(ctrl, index, _mtm);
                            break;
                        case "ProcessorCoreTVBRatioOffset":
                        case "ProcessorECoreTVBRatioOffset":
                            Tvb1Offset = new CoreControlViewModel(ctrl, index, _mtm);
                            break;
                        case "ProcessorCoreTVBRatioOffset2":
                        case "ProcessorECoreTVBRatioOffset2":
                            Tvb2Offset = new CoreControlViewModel(ctrl, index, _mtm);
                            break;
                        case "ProcessorCoreTVBTemperature":
                        case "ProcessorECoreTVBTemperature":
                            Tvb1Temp = new CoreControlViewModel(ctrl, index, _mtm);
                            break;
                        case "ProcessorCoreTVBTemperature2":
                        case "ProcessorECoreTVBTemperature2":
                            Tvb2Temp = new CoreControlViewModel(ctrl, index, _mtm);
                            // Builds a value with Value 1 and removes the matching entry from the
                            // second TVB temperature's selectable list, as matched by TuningValue
                            // equality. Nothing happens if no entry matches. Only Tvb2Temp is
                            // filtered; Tvb1Temp keeps its full list.
                            var TwoDegreeVal = new TuningValue() { Value = 1 };
                            if (Tvb2Temp.PossibleValues.Contains(TwoDegreeVal))
                            {
                                Tvb2Temp.PossibleValues.Remove(TwoDegreeVal);
                            }
                            break;
                        case "ProcessorCoreParking":
                        case "ProcessorECoreParking":
                            CoreParking = new CoreControlViewModel(ctrl, index, _mtm);
                            ctrl.OnUpdateValues += _control_OnUpdateValues;
                            TuningValue active = ctrl.ActiveValue;
                            // A parking control whose active Value is 0 marks the core as parked,
                            // and any other value means not parked.
                            IsParked = active.Value == 0;
                            break;
                        default:
                            Log.LogError("No ctrl found named [" + ctrl.SubCategory2 + "]");
                            break;
                    }
                }
                else
                {
                    // A missing control leaves its property null. The TVB visibility checks and
                    // the IsTvbEnabled setter below tolerate that.
                    Log.LogError($"No control found for Id [{controlList[index]}]");
                }
            }
            // The TVB sections are shown only when their temperature controls were found; the
            // offset controls have no effect on visibility.
            this.TVBVisibility = Tvb1Temp != null ? Visibility.Visible : Visibility.Collapsed;
            this.TVB2Visibility = Tvb2Temp != null ? Visibility.Visible : Visibility.Collapsed;

            // The global TVB control is looked up only when this core has a first TVB temperature
            // control, so _tvbControl stays null on cores without TVB.
            if (Tvb1Temp != null)
            {
                _tvbControl = mtmControls.Where(x => x.Id == ControlIdHelper.EnhancedTVB.ToString()).FirstOrDefault();
                if(_tvbControl != null)
                {
                    TuningValue proposed = _tvbControl.ProposedValue;
                    // Runs after the loop so the IsTvbEnabled setter can push GlobalEnable into
                    // the TVB child view models just created; run earlier, its null checks would
                    // skip them. The proposed value, not the active one, decides the flag.
                    this.IsTvbEnabled = proposed.Value.Equals(1);
                    _tvbControl.OnUpdateValues += OnTvbUpdate;
                }
            }


            // Built after the controls are wired. Each CanExecute always returns true, so whether
            // anything happens is decided inside the Execute methods.
            this.__toggleSelectedCommand = new ParameterlessCommand(this.ToggleSelectedExecute, this.ToggleSelectedCanExecute);
            this.__incrementRatio = new ParameterlessCommand(this.IncrementRatioExecute, this.IncrementRatioCanExecute);
            this.__decrementRatio = new ParameterlessCommand(this.DecrementRatioExecute, this.DecrementRatioCanExecute);

            var basicMonitors = monitoringManager.GetAvailableMonitors();
            
            if (coreTypePrefix == "P")
            {
                // Monitor ids come from per-core lists indexed by the same index as the controls.
                // A missing monitor leaves its field null, and its property stays at 0.
                _frequencyBasicMonitor = basicMonitors.Where(x => x.Id == MonitorIdHelper.CoreFrequency[index].ToString()).FirstOrDefault();
                _voltageBasicMonitor = basicMonitors.Where(x => x.Id == MonitorIdHelper.CoreVoltage[index].ToString()).FirstOrDefault();
                _temperatureBasicMonitor = basicMonitors.Where(x => x.Id == MonitorIdHelper.CoreTemperature[index].ToString()).FirstOrDefault();
            }
            else if (coreTypePrefix == "E")
            {
                _frequencyBasicMonitor = basicMonitors.Where(x => x.Id == MonitorIdHelper.ECoreFrequency[index].ToString()).FirstOrDefault();
                _voltageBasicMonitor = basicMonitors.Where(x => x.Id == MonitorIdHelper.ECoreVoltage[index].ToString()).FirstOrDefault();
                _temperatureBasicMonitor = basicMonitors.Where(x => x.Id == MonitorIdHelper.ECoreTemperature[index].ToString()).FirstOrDefault();
            }

            if (_frequencyBasicMonitor != null)
            {
                // Each frequency or voltage update copies the monitor's current Value, and the
                // setter suppresses PropertyChanged when the value has not changed.
                _frequencyBasicMonitor.OnValueUpdated += (id) => this.MonitorFrequency = _frequencyBasicMonitor.Value;
            }

            if (_voltageBasicMonitor != null)
            {
                _voltageBasicMonitor.OnValueUpdated += (id) => this.MonitorVoltage = _voltageBasicMonitor.Value;
            }

            if(_temperatureBasicMonitor != null)
            {
                // Assigned through the backing field during construction, so no PropertyChanged is
                // raised. Later unit switches go through the property and do notify.
                this.__TemperatureString = monitoringManager.MonitorAsFahrenheit ? "F" : "C";

                // A unit switch changes only the suffix; MonitorTemperature is converted again at
                // the next temperature reading.
                monitoringManager.OnTemperatureUnitsChanged += () => TemperatureString = monitoringManager.MonitorAsFahrenheit ? "F" : "C";

                _temperatureBasicMonitor.OnValueUpdated += OnTempMonitorUpdate;
            }

        }

        /// <summary>
        /// Converts the raw monitor value for display and, if shading is on, maps that raw value to
        /// one of the 44 tile brushes. The brush index is always computed from the unconverted
        /// reading, so the color scale does not move with the display unit.
        /// </summary>
        private void OnTempMonitorUpdate(string id)
        {
            decimal temp = _temperatureBasicMonitor.Value;
            // For "F" the value is converted and rounded to a whole number, e.g. 1.8 × 50 + 32 =
            // 122. For any other unit string the raw value is shown unrounded.
            this.MonitorTemperature = this.TemperatureString == "F" ? Math.Round(1.8m * temp + 32.0m) : temp;

            if (this.ShowThermalShading)
            {
                int tempIndex;
                // Traced bands: below 10 gives index 0, including negative readings; below 20
                // gives 1; below 30 gives 2.
                if (temp < 10)
                {
                    tempIndex = 0;
                }
                else if (temp < 20)
                {
                    tempIndex = 1;
                }
                else if (temp < 30)
                {
                    tempIndex = 2;
                }
                else if (temp <= 60)
                {
                    // Readings from 30 to 60 inclusive move one brush per 3 degrees after
                    // truncation: 30 gives (30 − 29) / 3 + 3 = 3, 45 gives 16 / 3 + 3 = 8, and 60
                    // gives 31 / 3 + 3 = 13.
                    tempIndex = ((int)temp - 29) / 3 + 3;
                }
                else if (temp < 90)
                {
                    // Readings above 60 and below 90 move one brush per 2 degrees. For example,
                    // 60.5 truncates to 60 and gives (60 − 58) / 2 + 13 = 14, and 89 gives 31 / 2
                    // + 13 = 28.
                    tempIndex = ((int)temp - 58) / 2 + 13;
                }
                else if (temp < 102)
                {
                    // From 90 up to below 102, each whole degree gets its own brush: 90 gives 1 +
                    // 28 = 29, and 101 gives 12 + 28 = 40.
                    tempIndex = ((int)temp - 89) + 28;
                }
                else
                {
                    // Readings of 102 and above take the last brush, which is index 43 with the
                    // 44-entry list.
                    tempIndex = ThermalTempColorsList.Count - 1;
                }

                // Invoke runs the brush assignment synchronously on the application's UI
                // dispatcher. The binding update therefore happens on that thread, whichever
                // thread raised the monitor event.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.PCoreTileColor = ThermalTempColorsList[tempIndex];
                }));
            }
        }

        /// <summary>
        /// Re-reads the global TVB control's proposed value on each update. A Value of 1 enables
        /// the TVB child controls through the IsTvbEnabled setter, and anything else disables them.
        /// </summary>
        private void OnTvbUpdate(object sender, EventArgs e)
        {
            this.IsTvbEnabled = _tvbControl.ProposedValue.Value.Equals(1);
            ValuesUpdated?.Invoke();
        }

        /// <summary>
        /// Shared handler for every control found in the constructor. sender must be a
        /// TuningControl, or the cast throws.
        /// </summary>
        private void _control_OnUpdateValues(object sender, EventArgs e)
        {
            var ctrl = (TuningControl)sender;
            // The core counts as modified while any of its controls has an active value that
            // differs from its proposed value under TuningValue's != operator. Bringing all
            // proposals back in line clears the flag.
            this.IsModified = tuningControls.Values.Any(tc => tc.ActiveValue != tc.ProposedValue);
            // Parking is recognised here by SubCategory1, and only the active Value matters: 0
            // means parked.
            if (ctrl.SubCategory1 == "CoreParking")
            {
                this.IsParked = ctrl.ActiveValue.Value == 0;
            }
            ValuesUpdated?.Invoke();
        }
        #endregion

        /// <summary>
        /// Keyed by SubCategory2, this holds every control found for this core, including ones
        /// whose name matched no case. It is the set checked for IsModified.
        /// </summary>
        private Dictionary<string, TuningControl> tuningControls = new Dictionary<string, TuningControl>();
        /// <summary>
        /// After construction this points at either pCoreControlList or eCoreCoreControlList,
        /// replacing the initial empty list.
        /// </summary>
        private List<IReadOnlyList<uint>> controlGroupList = new List<IReadOnlyList<uint>>();

        /// <summary>
        /// Per-core id tables, where each entry is a list indexed by core number. Position decides
        /// which list is the root control (entry 0) and the order in which controls are wired, but
        /// properties are chosen by SubCategory2, not by position.
        /// </summary>
        private List<IReadOnlyList<uint>> pCoreControlList = new List<IReadOnlyList<uint>>{
            ControlIdHelper.ProcessorCoreRatioLimit,
            ControlIdHelper.ProcessorCoreVoltageOverride,
            ControlIdHelper.ProcessorCoreVoltageOffset,
            ControlIdHelper.ProcessorCoreVoltageMode,
            ControlIdHelper.ProcessorCoreTVBTemperature,
            ControlIdHelper.ProcessorCoreTVBRatioOffset,
            ControlIdHelper.ProcessorCoreTVBTemperature2,
            ControlIdHelper.ProcessorCoreTVBRatioOffset2,
            ControlIdHelper.ProcessorCoreParking,
        };

        private List<IReadOnlyList<uint>> eCoreCoreControlList = new List<IReadOnlyList<uint>>{
            ControlIdHelper.EfficientCoreRatioLimits,
            ControlIdHelper.EfficientCoreVoltageOverrides,
            ControlIdHelper.EfficientCoreVoltageOffsets,
            ControlIdHelper.EfficientCoreVoltageModes,
            ControlIdHelper.ProcessorECoreTVBTemperature,
            ControlIdHelper.ProcessorECoreTVBRatioOffset,
            ControlIdHelper.ProcessorECoreTVBTemperature2,
            ControlIdHelper.ProcessorECoreTVBRatioOffset2,
            ControlIdHelper.ProcessorECoreParking,
        };

        /// <summary>
        /// Used both to read controls and to send ratio proposals, and kept for the lifetime of the
        /// view model.
        /// </summary>
        private IManualTuningManager _mtm;
        /// <summary>
        /// This core's ratio-limit control, or null when the lookup failed.
        /// </summary>
        private TuningControl _control;
        /// <summary>
        /// The global TVB switch, looked up by one fixed id rather than per core. It stays null
        /// unless this core has TVB controls and the switch exists.
        /// </summary>
        private TuningControl _tvbControl;

        #region Properties

        public int Index { get; set; }
        public string Title
        {
            // For example, Prefix "E" and Index 3 give "Efficient Core 3", while any other prefix,
            // including "P", gives "Performance Core 3".
            get => (Prefix == "E" ? "Efficient" : "Performance") + " Core " + Index.ToString();
        }

        public string TitleTooltip => "";

        /// <summary>
        /// The automation ids combine prefix and index so each tile's elements are distinct, e.g.
        /// Prefix "P" and Index 2 give "PCoreRatioIncrement:2". The container id carries no index,
        /// so every tile of one core type shares it.
        /// </summary>
        public string ContainerAutomationId => Prefix + "CoreSelectedContainer";
        public string PerCoreButtonAutomationId => $"{Prefix}CorePerCoreButton:{Index}";
        public string RatioDecrementAutomationId => $"{Prefix}CoreRatioDecrement:{Index}";
        public string RatioIncrementAutomationId => $"{Prefix}CoreRatioIncrement:{Index}";
        public string UndervoltIconAutomationId => $"{Prefix}CoreUndervoltProtection:{Index}";

        public bool IsUndervoltProtected { get; set; }
        public bool PropertyChangesCauseProposals { get; set; }


        private bool __IsEnabled = false;
        /// <summary>
        /// Unlike the change-guarded properties further down, these simple properties raise
        /// PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsEnabled
        {
            get { return __IsEnabled; }
            set
            {
                __IsEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        private Visibility __TVBVisibility = Visibility.Collapsed;
        public Visibility TVBVisibility
        {
            get { return __TVBVisibility; }
            set
            {
                __TVBVisibility = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TVBVisibility)));
            }

        }

        private Visibility __TVB2Visibility = Visibility.Collapsed;
        public Visibility TVB2Visibility
        {
            get { return __TVB2Visibility; }
            set
            {
                __TVB2Visibility = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TVB2Visibility)));
            }
        }


        /// <summary>
        /// Auto-properties with no change notification, so a later assignment is not announced
        /// through PropertyChanged.
        /// </summary>
        public TuningControl VoltageModeControl { get; set; }
        public TuningControl VoltageOverrideControl { get; set; }
        public TuningControl VoltageOffsetControl { get; set; }
        public TuningControl TvbTemp1Control { get; set; }
        public TuningControl TvbTemp2Control { get; set; }
        public TuningControl TvbOffset1Control { get; set; }
        public TuningControl TvbOffset2Control { get; set; }

        private IEnumerable<TuningValue> voltageModeList;
        public IEnumerable<TuningValue> VoltageModeList
        {
            get { return voltageModeList; }
            set
            {
                voltageModeList = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageModeList)));
            }
        }

        private IEnumerable<TuningValue> voltageRange;
        public IEnumerable<TuningValue> VoltageRange
        {
            get { return voltageRange; }
            set
            {
                voltageRange = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageRange)));
            }
        }


        private IEnumerable<TuningValue> voltageOffsetRange;
        public IEnumerable<TuningValue> VoltageOffsetRange
        {
            get { return voltageOffsetRange; }
            set
            {
                voltageOffsetRange = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageOffsetRange)));
            }
        }

        private IEnumerable<TuningValue> __TVBTemperatureRange;
        public IEnumerable<TuningValue> TVBTemperatureRange
        {
            get { return __TVBTemperatureRange; }
            set
            {
                __TVBTemperatureRange = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TVBTemperatureRange)));
            }
        }

        private IEnumerable<TuningValue> __TVBRatioOffsetRange;
        public IEnumerable<TuningValue> TVBRatioOffsetRange
        {
            get { return __TVBRatioOffsetRange; }
            set
            {
                __TVBRatioOffsetRange = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TVBRatioOffsetRange)));

            }
        }

        private string __Prefix;
        public string Prefix
        {
            get { return __Prefix; }
            set
            {
                __Prefix = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Prefix)));
            }
        }


        private bool __IsTvbEnabled;
        /// <summary>
        /// Fans the flag out as GlobalEnable to whichever of the four TVB child view models exist,
        /// then notifies. It proposes no change to the TVB control itself.
        /// </summary>
        public bool IsTvbEnabled
        {
            get { return __IsTvbEnabled; }
            set
            {
                __IsTvbEnabled = value;
                if (Tvb1Temp != null)
                    Tvb1Temp.GlobalEnable = value;
                if (Tvb2Temp != null)
                    Tvb2Temp.GlobalEnable = value;
                if (Tvb1Offset != null)
                    Tvb1Offset.GlobalEnable = value;
                if (Tvb2Offset != null)
                    Tvb2Offset.GlobalEnable = value;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTvbEnabled)));
            }
        }

        private bool isFavoredCore = false;
        public bool IsFavoredCore
        {
            get { return isFavoredCore; }
            set
            {
                isFavoredCore = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFavoredCore)));
            }
        }

        private BasicMonitor _frequencyBasicMonitor;

        private decimal __MonitorFrequency;
        /// <summary>
        /// The frequency, voltage and temperature setters compare with decimal.Equals and notify
        /// only on a real change, which avoids a binding refresh on every identical monitor tick.
        /// </summary>
        public decimal MonitorFrequency
        {
            get
            {
                return __MonitorFrequency;
            }
            set
            {
                if (!__MonitorFrequency.Equals(value))
                {
                    this.__MonitorFrequency = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonitorFrequency)));
                }
            }
        }

        private BasicMonitor _voltageBasicMonitor;

        private decimal __MonitorVoltage;
        public decimal MonitorVoltage
        {
            get
            {
                return __MonitorVoltage;
            }
            set
            {
                if (!__MonitorVoltage.Equals(value))
                {
                    this.__MonitorVoltage = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonitorVoltage)));
                }
            }
        }

        private BasicMonitor _temperatureBasicMonitor;

        private decimal __MonitorTemperature;
        public decimal MonitorTemperature
        {
            get
            {
                return __MonitorTemperature;
            }
            set
            {
                if(!__MonitorTemperature.Equals(value))
                {
                    this.__MonitorTemperature = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MonitorTemperature)));
                }
            }
        }

        private string __TemperatureString;
        public string TemperatureString
        {
            get { return __TemperatureString; }
            set
            { 
                __TemperatureString = value; 
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TemperatureString)));
            }
        }

        private bool __ShowThermalShading;
        /// <summary>
        /// Turning shading off resets the tile to the transparent brush at once. Turning it on
        /// leaves the current brush in place until the next temperature reading colors it.
        /// </summary>
        public bool ShowThermalShading
        {
            get { return __ShowThermalShading; }
            set
            {
                if (__ShowThermalShading != value)
                {
                    __ShowThermalShading = value;
                    if (!value)
                    {
                        PCoreTileColor = _transparentColorBrush;
                    }
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowThermalShading)));
                }
            }
        }

        private CoreTileProperties __TileProperties;
        public CoreTileProperties TileProperties
        {
            get { return __TileProperties; }
            set
            {
                __TileProperties = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TileProperties)));
            }
        }

        private bool __Selected;
        public bool Selected
        {
            get { return __Selected; }
            set
            {
                __Selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        private bool isModified = false;
        /// <summary>
        /// Notifies only on an actual change, while the value itself is recomputed from all
        /// controls on every control update.
        /// </summary>
        public bool IsModified
        {
            get { return isModified; }
            set
            {
                if (isModified != value)
                {
                    isModified = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModified)));
                }
            }
        }

        private bool isParked = false;
        /// <summary>
        /// Written at construction from the parking control and afterwards by the update handler;
        /// it notifies only on change.
        /// </summary>
        public bool IsParked
        {
            get { return isParked; }
            set
            {
                if (isParked != value)
                {
                    isParked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsParked)));
                }
            }
        }

        /// <summary>
        /// Each of these per-setting modified flags notifies on every assignment, with no equality
        /// check.
        /// </summary>
        private bool isRatioModified = false;
        public bool IsRatioModified
        {
            get { return isRatioModified; }
            set
            {
                isRatioModified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRatioModified)));
            }
        }

        private bool isVoltageModeModified = false;
        public bool IsVoltageModeModified
        {
            get { return isVoltageModeModified; }
            set
            {
                isVoltageModeModified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVoltageModeModified)));
            }
        }

        private bool isVoltageOverrideModified = false;
        public bool IsVoltageOverrideModified
        {
            get { return isVoltageOverrideModified; }
            set
            {
                isVoltageOverrideModified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVoltageOverrideModified)));
            }
        }

        private bool isVoltageOffsetModified = false;
        public bool IsVoltageOffsetModified
        {
            get { return isVoltageOffsetModified; }
            set
            {
                isVoltageOffsetModified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVoltageOffsetModified)));
            }
        }

        private bool isTvbTemp1Modified = false;
        public bool IsTvbTemp1Modified
        {
            get { return isTvbTemp1Modified; }
            set
            {
                isTvbTemp1Modified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTvbTemp1Modified)));
            }
        }

        private bool isTvbOffset1Modified = false;
        public bool IsTvbOffset1Modified
        {
            get { return isTvbOffset1Modified; }
            set
            {
                isTvbOffset1Modified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTvbOffset1Modified)));
            }
        }

        private bool isTvbTemp2Modified = false;
        public bool IsTvbTemp2Modified
        {
            get { return isTvbTemp2Modified; }
            set
            {
                isTvbTemp2Modified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTvbTemp2Modified)));
            }
        }

        private bool isTvbOffset2Modified = false;
        public bool IsTvbOffset2Modified
        {
            get { return isTvbOffset2Modified; }
            set
            {
                isTvbOffset2Modified = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTvbOffset2Modified)));
            }
        }

        private bool isControlEnabled = true;
        public bool IsControlEnabled
        {
            get { return isControlEnabled; }
            set
            {
                isControlEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsControlEnabled)));
            }
        }

        /// <summary>
        /// A fully transparent brush, used when shading is turned off and as the fallback when the
        /// tile brush is null.
        /// </summary>
        private SolidColorBrush _transparentColorBrush = new SolidColorBrush(Color.FromArgb(0x00, 0x00, 0x00, 0x00));
        private SolidColorBrush __PCoreTileColor = new SolidColorBrush();
        public SolidColorBrush PCoreTileColor
        {
            // The getter never returns null, because a null assignment reads back as the
            // transparent brush.
            get { return __PCoreTileColor != null ? __PCoreTileColor : _transparentColorBrush; }
            set { __PCoreTileColor = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PCoreTileColor))); }
        }

        /// <summary>
        /// The tile starts in ratio view mode.
        /// </summary>
        private CoreTileViewMode __ViewMode = CoreTileViewMode.Ratio;
        public CoreTileViewMode ViewMode
        {
            get { return __ViewMode; }
            set
            {
                __ViewMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewMode)));
            }
        }

        /// <summary>
        /// Static, so every core tile shares these brush instances. The list holds 44 entries
        /// ordered by temperature band and addressed by the index bands in OnTempMonitorUpdate. The
        /// top band uses Count − 1, so adding or removing entries moves only that band
        /// automatically.
        /// </summary>
        static List<SolidColorBrush> ThermalTempColorsList = new List<SolidColorBrush>()
            {
                new SolidColorBrush(Color.FromRgb(0, 199, 253)), // 0

                new SolidColorBrush(Color.FromRgb(5, 183, 255)), // 1
                new SolidColorBrush(Color.FromRgb(10, 165, 255)), // 2
                new SolidColorBrush(Color.FromRgb(15, 149, 255)), // 3
                new SolidColorBrush(Color.FromRgb(20, 128, 255)), // 4
                new SolidColorBrush(Color.FromRgb(35, 112, 255)), // 5
                new SolidColorBrush(Color.FromRgb(50, 96, 255)), // 6
                new SolidColorBrush(Color.FromRgb(70, 80, 255)), // 7
                
                new SolidColorBrush(Color.FromRgb(75, 75, 255)), // 8
                new SolidColorBrush(Color.FromRgb(80, 85, 235)), // 9
                new SolidColorBrush(Color.FromRgb(85, 95, 215)), // 10
                new SolidColorBrush(Color.FromRgb(90, 105, 195)), // 11
                new SolidColorBrush(Color.FromRgb(95, 115, 175)), // 12

                new SolidColorBrush(Color.FromRgb(100, 125, 155)), // 13
                new SolidColorBrush(Color.FromRgb(105, 135, 145)), // 14
                new SolidColorBrush(Color.FromRgb(125, 145, 135)), // 15
                new SolidColorBrush(Color.FromRgb(145, 155, 125)), // 16
                new SolidColorBrush(Color.FromRgb(165, 165, 105)), // 17
                new SolidColorBrush(Color.FromRgb(175, 175, 85)), // 18
                new SolidColorBrush(Color.FromRgb(185, 185, 65)), // 19
                new SolidColorBrush(Color.FromRgb(195, 195, 50)), // 20
                new SolidColorBrush(Color.FromRgb(210, 210, 50)), // 21
                new SolidColorBrush(Color.FromRgb(210, 210, 50)), // 22

                new SolidColorBrush(Color.FromRgb(220, 200, 50)), // 23
                new SolidColorBrush(Color.FromRgb(230, 190, 50)), // 24
                new SolidColorBrush(Color.FromRgb(240, 180, 50)), // 25
                new SolidColorBrush(Color.FromRgb(250, 170, 50)), // 26
                new SolidColorBrush(Color.FromRgb(250, 155, 55)), // 27
                new SolidColorBrush(Color.FromRgb(250, 135, 60)), // 28
                new SolidColorBrush(Color.FromRgb(255, 110, 60)), // 29

                new SolidColorBrush(Color.FromRgb(255, 90, 65)), // 30
                new SolidColorBrush(Color.FromRgb(255, 90, 65)), // 31

                new SolidColorBrush(Color.FromRgb(255, 70, 70)), // 32
                new SolidColorBrush(Color.FromRgb(255, 60, 80)), // 33
                new SolidColorBrush(Color.FromRgb(255, 60, 100)), // 34
                new SolidColorBrush(Color.FromRgb(255, 90, 100)), // 35
                new SolidColorBrush(Color.FromRgb(255, 100, 120)), // 36
                new SolidColorBrush(Color.FromRgb(255, 110, 130)), // 37
                new SolidColorBrush(Color.FromRgb(255, 120, 140)), // 38

                new SolidColorBrush(Color.FromRgb(245, 100, 120)), // 39
                new SolidColorBrush(Color.FromRgb(235, 80, 130)), // 40
                new SolidColorBrush(Color.FromRgb(225, 70, 150)), // 41
                new SolidColorBrush(Color.FromRgb(220, 70, 165)), // 42
                new SolidColorBrush(Color.FromRgb(210, 70, 185)), // 43
            };

        private ICoreControlViewModel __Ratio;
        /// <summary>
        /// The child control properties notify only when a different instance is assigned. Each
        /// stays null when its control was not found, which the null checks elsewhere rely on.
        /// </summary>
        public ICoreControlViewModel Ratio
        {
            get { return __Ratio; }
            set
            {
                if (__Ratio != value)
                {
                    __Ratio = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ratio)));
                }
            }
        }

        private ICoreControlViewModel __VoltageOverride;
        public ICoreControlViewModel VoltageOverride
        {
            get { return __VoltageOverride; }
            set
            {
                if (__VoltageOverride != value)
                {
                    __VoltageOverride = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageOverride)));
                }
            }
        }

        private ICoreControlViewModel __VoltageMode;
        public ICoreControlViewModel VoltageMode
        {
            get { return __VoltageMode; }
            set
            {
                if (__VoltageMode != value)
                {
                    __VoltageMode = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageMode)));
                }
            }
        }

        private ICoreControlViewModel __VoltageOffset;
        public ICoreControlViewModel VoltageOffset
        {
            get { return __VoltageOffset; }
            set
            {
                if (__VoltageOffset != value)
                {
                    __VoltageOffset = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VoltageOffset)));
                }
            }
        }

        private ICoreControlViewModel __Tvb1Temp;
        public ICoreControlViewModel Tvb1Temp
        {
            get { return __Tvb1Temp; }
            set
            {
                if (__Tvb1Temp != value)
                {
                    __Tvb1Temp = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tvb1Temp)));
                }
            }
        }

        private ICoreControlViewModel __Tvb2Temp;
        public ICoreControlViewModel Tvb2Temp
        {
            get { return __Tvb2Temp; }
            set
            {
                if (__Tvb2Temp != value)
                {
                    __Tvb2Temp = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tvb2Temp)));
                }
            }
        }

        private ICoreControlViewModel __Tvb1Offset;
        public ICoreControlViewModel Tvb1Offset
        {
            get { return __Tvb1Offset; }
            set
            {
                if (__Tvb1Offset != value)
                {
                    __Tvb1Offset = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tvb1Offset)));
                }
            }
        }

        private ICoreControlViewModel __Tvb2Offset;
        public ICoreControlViewModel Tvb2Offset
        {
            get { return __Tvb2Offset; }
            set
            {
                if (__Tvb2Offset != value)
                {
                    __Tvb2Offset = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tvb2Offset)));
                }
            }
        }

        private ICoreControlViewModel __CoreParking;
        /// <summary>
        /// This child view model exists alongside IsParked, which is derived separately from the
        /// parking control's active value.
        /// </summary>
        public ICoreControlViewModel CoreParking
        {
            get { return __CoreParking; }
            set
            {
                if (__CoreParking != value)
                {
                    __CoreParking = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoreParking)));
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Code-behind backed Commands

        /// <summary>
        /// Toggling only flips Selected, and Selected gates the ratio commands below.
        /// </summary>
        public ICommand ToggleSelectedCommand { get { return __toggleSelectedCommand; } }
        private ICommand __toggleSelectedCommand;
        private bool ToggleSelectedCanExecute() { return true; }
        private void ToggleSelectedExecute() { this.Selected = !this.Selected; }

        public ICommand IncrementRatioCommand { get { return __incrementRatio; } }
        private ICommand __incrementRatio;
        private bool IncrementRatioCanExecute() { return true; }
        /// <summary>
        /// The first press on an unselected tile only selects it; once selected, each press
        /// proposes the next entry in the ratio control's possible values. For example, with ten
        /// values and the proposed one at index 3, index 4 is proposed. At index 9, or when the
        /// proposed value is not in the list (−1), nothing happens.
        /// </summary>
        private void IncrementRatioExecute()
        {
            if (this.Selected)
            {
                if (_control == null)
                {
                    return;
                }
                int currIndex = _control.PossibleValues.IndexOf(_control.ProposedValue);
                if (currIndex > -1 && currIndex < (_control.PossibleValues.Count - 1))
                {
                    TuningValue newTv = _control.PossibleValues[currIndex + 1];
                    // The new value is proposed through the tuning manager rather than assigned
                    // here. This method does not touch IsModified, which is recomputed only in
                    // _control_OnUpdateValues.
                    _mtm.ProposeChange(_control, newTv, TuningOperation.Change);
                }
            }
            else
            {
                this.ToggleSelectedExecute();
            }
        }

        public ICommand DecrementRatioCommand { get { return __decrementRatio; } }
        private ICommand __decrementRatio;
        private bool DecrementRatioCanExecute() { return true; }
        /// <summary>
        /// Mirrors increment: it steps to the previous possible value when the proposed one sits at
        /// index 1 or higher, and does nothing at index 0 or when the value is not found. On an
        /// unselected tile it only selects the tile.
        /// </summary>
        private void DecrementRatioExecute()
        {
            if (this.Selected)
            {
                if (_control == null)
                {
                    return;
                }
                int currIndex = _control.PossibleValues.IndexOf(_control.ProposedValue);
                if (currIndex > 0)
                {
                    TuningValue newTv = _control.PossibleValues[currIndex - 1];
                    _mtm.ProposeChange(_control, newTv, TuningOperation.Change);
                }
            }
            else
            {
                this.ToggleSelectedExecute();
            }
        }


        /// <summary>
        /// Right and Up step the ratio up, Left and Down step it down, and other keys are ignored.
        /// The same selection rule applies, so the first arrow press on an unselected tile only
        /// selects it.
        /// </summary>
        public void KeyDownModifyRatio(Key key)
        {
            if(key == Key.Right || key == Key.Up)
            {
                IncrementRatioExecute();
            }
            else if (key == Key.Left || key == Key.Down)
            {
                DecrementRatioExecute();
            }
        }

        #endregion
    }
}
