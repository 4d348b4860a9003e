/*
 * Builds one merged list of tuning controls from the registered hardware access devices and routes
 * writes back to those devices. Initialize must run first. It snapshots the device list, folds
 * each device's controls into tuningControls by control id through InitializeHardwareControl, and
 * then passes the merged list through the control filter. Write checks a value against the merged
 * entry, forwards it to each device that should receive it, and records it as Active only when the
 * combined result is Success. RefreshActiveValuesFromHardware later pulls active values from the
 * devices and uses AlignToSupportedValues to snap any value that falls outside an entry's
 * supported values.
 */
using BravaRex.Common;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.HardwareAccessInterfaces;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.XtuApplication
{
    // Class Aggregates the information for the tuning controls resolved from the hardware device

    public class TuningAggregation : ITuningAggregation
    {
        /// <summary>
        /// Null until Initialize runs. GetTuningControlByID, Write and
        /// RefreshActiveValuesFromHardware enumerate it, so Initialize must be called first.
        /// </summary>
        private IEnumerable<IHardwareAccessDevice> hardwareAccessDevices = null;

        private IControlFilter controlFilter = null;

        /// <summary>
        /// Holds at most one entry per control id, as InitializeHardwareControl looks entries up
        /// with SingleOrDefault. Initialize replaces this list with whatever the filter returns,
        /// and Write and the refresh change Active on its entries in place.
        /// </summary>
        private IList<TuningControlData> tuningControls = new List<TuningControlData>();

        /// <summary>
        /// Resolved from the container on the first Initialize call. It is consulted only when
        /// deciding whether a graphics control gets a new entry.
        /// </summary>
        private PlatformDetection.IPlatformDetect platfromDetect = null;

        /// <summary>
        /// Hands out the list itself rather than a copy, so callers see later Active changes made
        /// by Write and by the refresh.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls { get { return tuningControls; } }

        public TuningAggregation(IControlFilter controlFilter)
        {
            Contract.Assert(controlFilter != null, "controlFilter must not be null");
            this.controlFilter = controlFilter;
        }

        /// <summary>
        /// Initialize via dependency injection.  Otherwise unit testing doesn't work.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Resolves the registered IHardwareAccessDevice implementations and hands them to the
            // overload that does the merging.
            Initialize(IoC.TryResolveAll<IHardwareAccessDevice>());
        }

        /// <summary>
        /// Reads only through the device whose ToString() equals the OC mailbox type name. Other
        /// devices are not consulted, even if they expose the same control id.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            var device = (from items in hardwareAccessDevices.ToList()
                          where items.ToString() == "BravaRex.HardwareAccess.OcMailboxTuning"
                          select items).FirstOrDefault();
            if (device == null)
            {
                // When no device matches, the call throws and carries the requested id instead of
                // returning a default value.
                throw new ArgumentOutOfRangeException(nameof(controlID), controlID, "No OC mailbox device on this system");
            }
            return device.GetTuningControlByID(controlID);
        }

        /// <summary>
        /// Failures are logged, not thrown. An exception while enumerating a device ends the loop
        /// for that device and all later ones, and the filter then runs over whatever was merged so
        /// far. tuningControls is not cleared here, so a second call merges into the entries left
        /// by the first.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",

                         Justification = "Code analyzer issue")]
        public void Initialize(IEnumerable<IHardwareAccessDevice> hardwareDevices)
        {
            Contract.Assert(hardwareDevices != null, "hardwareDevices must not be null");

            Log.LogImportant("Initializing tuning aggregation");

            // Make copy of access device list so we don't wind up with multiple Enumerations happening

            hardwareAccessDevices = hardwareDevices.ToList();

            // Resolved only once; later Initialize calls reuse the same detector.
            if (platfromDetect == null)
            {
                platfromDetect = IoC.Resolve<PlatformDetection.IPlatformDetect>();
            }

            try
            {
                foreach (var curAccess in hardwareAccessDevices)
                {
                    Contract.Assert(curAccess.TuningControls != null, "Tuning controls collection must not be null");

                    Log.LogInformation("Aggregating tuning controls from {0} hardware device", curAccess);

                    foreach (TuningControlData tdc in curAccess.TuningControls)
                    {
                        // The device's real-time and default-value flags travel with each control,
                        // so the merge can decide which device's Active and Default win.
                        InitializeHardwareControl(tdc, curAccess.IsRealTimeDevice, curAccess.SuppliesDefaultValue);
                        Log.LogInformation("  " + ControlIdHelper.ControlIdToControlName(tdc.ControlId));
                    }
                }
            }

            catch (Exception e)
            {
                Log.LogError(e.Message + " Error while Tuning Aggregation Initialize");
            }

            if(tuningControls != null)
            {
                try
                {
                    Log.LogInformation("Filtering controls");
                    // The list the filter returns replaces the merged one and becomes what Write
                    // and the refresh search. If the filter throws, the unfiltered merged list
                    // stays in place.
                    tuningControls = controlFilter.FilterControlList(tuningControls);
                }

                catch (Exception e)
                {
                    Log.LogError(e.Message);
                }
                Log.LogInformation("Finished filtering controls, remaining controls:");
                foreach (TuningControlData tdc in tuningControls)
                {
                    Log.LogInformation(string.Format("  Id: {0}", tdc.ControlId));
                }
            }

            Contract.Assert(hardwareAccessDevices != null, "Hardware access devices enumeration must not be null");

            Log.LogInformation("Tuning aggregation initialization completed");
        }

        /// <summary>
        /// Merges the per-device results into one TuningResult that starts as Success. Validation
        /// failures return before any device is touched.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value, bool skipRealTime)
        {
            var finalResult = new TuningResult(TuningErrorCode.Success);

            string csid = ControlIdHelper.ControlIdToString(controlId);
            Log.LogImportant("Write Aggregation Started: Control ID = {0}, Value = {1}, SkipRealTimeDevices = {2}",
                             csid, value, skipRealTime);

            // For a broadcast id, every device receives the id with value 0. The caller's value
            // and skipRealTime are ignored, and no Active value is updated.
            bool isBroadcast = ControlIdHelper.IsBroadcastControl(controlId);
            if(isBroadcast)
            {
                Log.LogImportant("Broadcasting indicator control ID {0} to all hardware devices",
                                 ControlIdHelper.ControlIdToString(controlId));
                
                foreach(var device in hardwareAccessDevices.ToList())
                {
                    // No try block surrounds this call, so an exception from a device write
                    // reaches the caller on this path.
                    finalResult = TuningResult.Merge(finalResult, device.Write(controlId, 0));
                }
            }
            else
            {
                // Find the appropriate aggregate control
                TuningControlData controlData = tuningControls.FirstOrDefault(v => v.ControlId == controlId);

                // Only ids that survived both the merge and the filter can be written. An id
                // dropped by the filter, for example, returns InvalidControl.
                if (controlData == null)
                {
                    Log.LogError("Write aggregation validation failed: control id {0} is not registered", csid);
                    finalResult = new TuningResult(controlId, TuningErrorCode.InvalidControl);
                }
                else if (!controlData.SupportedValues.Contains(value))
                {
                    // The value must equal one of the aggregated supported values exactly. With
                    // supported values {1, 2, 3}, a write of 2.5 is rejected with
                    // InvalidDataToWrite rather than aligned.
                    Log.LogError("Write aggregation validation failed: control id {0} does not contain {1} as a valid supported value", csid, value);
                    finalResult = new TuningResult(controlId, TuningErrorCode.InvalidDataToWrite);
                }
                else
                {
                    //Get all monitors that should be receiving the notifications
                    var targetDevices = hardwareAccessDevices.Where(v => v.PromiscuousListener || v.TuningControls.Contains(t => t.ControlId == controlId && (skipRealTime ? t.RebootRequired : true)));

                    // The targets are devices flagged PromiscuousListener plus devices that expose
                    // this id. With skipRealTime set, a device qualifies by id only if its own
                    // copy of the control requires a reboot.
                    foreach (var device in targetDevices)
                    {
                        // look for each tuning control and find its dynamic state
                        string hardwareDeviceName = device.ToString();

                        // For a dynamic-mode control, each device must itself expose the id and
                        // report dynamic mode. A promiscuous listener that lacks the id is
                        // therefore skipped rather than written.
                        if (controlData.SupportsDynamicMode)
                        {
                            var deviceControl = device.TuningControls.SingleOrDefault(v => v.ControlId == controlId);
                            if (deviceControl == null)
                            {
                                Log.LogImportant(">> Skipping write operation on hardware device {0} for control {1}. Could not verify dynamic control mode support.",
                                                 device, ControlIdHelper.ControlIdToString(controlId));
                                continue;
                            }
                            else if (!deviceControl.SupportsDynamicMode)
                            {
                                Log.LogImportant(">> Skipping write operation on hardware device {0} for control {1}. The hardware device reports this control does not support dynamic control mode.",
                                                 device, ControlIdHelper.ControlIdToString(controlId));
                                continue;
                            }
                        }

                        Log.LogImportant(">> Writing to hardware device {0}", hardwareDeviceName);

                        try
                        {
                            // Results accumulate through TuningResult.Merge in the order the
                            // devices are enumerated.
                            finalResult = TuningResult.Merge(finalResult, device.Write(controlId, value));
                        }
                        catch (Exception e)
                        {
                            Log.LogError("Exceptional failure during write to hardware device {0}", hardwareDeviceName);
                            Log.LogError(e.ToString());
                            // An exception replaces the accumulated result outright with
                            // SettingError, discarding what earlier devices reported. Later
                            // devices are still written and merged into it.
                            finalResult = new TuningResult(controlId, TuningErrorCode.SettingError);
                        }


                        Log.LogImportant("<< Write from hardware device {0} reported {1}", hardwareDeviceName, finalResult.GeneralCode);
                    }

                    // Active changes only on Success. If every device was skipped, or none
                    // qualified, the initial Success stands and Active is still set to value.
                    if (finalResult.GeneralCode == TuningErrorCode.Success)
                    {
                        controlData.Active = value;
                    }
                }
            }

            return finalResult;
        }

        /// <summary>
        /// Returns the smallest supported value at or above targetValue, or the largest one if none
        /// is that high. For {100, 200, 300}: 150 gives 200, 300 gives 300 and 350 gives 300. An
        /// empty set returns 0. It sorts a copy, so the input order does not matter.
        /// </summary>
        internal static decimal AlignToSupportedValues(IEnumerable<decimal> supportedValues, decimal targetValue)
        {
            decimal prevValue = 0;
            var values = supportedValues.ToList();
            values.Sort();

            foreach (var curValue in values)
            {
                if (curValue >= targetValue)
                {
                    return curValue;
                }

                prevValue = curValue;
            }

            return prevValue;
        }

        /// <summary>
        /// Folds one device control into tuningControls. The control is merged into the entry
        /// holding the same id, replaces that entry, is ignored, or is added as a fresh copy.
        /// Active and Default are then pulled inside the supported values. Exceptions are logged at
        /// information level and leave the entry as far as it got.
        /// </summary>
        private void InitializeHardwareControl(TuningControlData controlData, bool realTimeDevice, bool suppliesDefaultValue)
        {
            try
            {
                Contract.Assert(controlData != null, "Provided control data must not be null");

                //Find if there is already a control object with that id
                var aggrControlData = tuningControls.SingleOrDefault(v => v.ControlId == controlData.ControlId);

                //At this point, we need to make the distinction between dynamic mode and realtime devices
                //We only want to register such controls once, so we will ignore the dynamic mode version
                if (aggrControlData != null)
                {
                    // Device order decides the outcome. If a dynamic non-real-time copy arrives
                    // first, a later real-time copy is ignored here. If a real-time copy arrives
                    // first, the dynamic copy evicts it in the next branch.
                    if(realTimeDevice && aggrControlData.SupportsDynamicMode)
                    {
                        Log.LogImportant("- A real-time control was found for {0}; this will be ignored because dynamic mode controls only support non-real-time.",
                                         ControlIdHelper.ControlIdToString(controlData.ControlId));
                        return; //Do nothing with this control
                    }
                    else if(!realTimeDevice && controlData.SupportsDynamicMode)
                    {
                        Log.LogImportant("- A dynamic mode non-real-time control was found for {0}. Only the non-real-time control will be exposed.",
                                         ControlIdHelper.ControlIdToString(controlData.ControlId));
                        // Clearing aggrControlData sends the dynamic copy down the add path, which
                        // is still subject to the graphics check, so it starts fresh instead of
                        // merging with the evicted entry.
                        tuningControls.Remove(aggrControlData);
                        aggrControlData = null;
                    }
                }

                if (aggrControlData != null)
                {
                    Contract.Assert(aggrControlData.SupportedValues != null, "Aggregate control supported values collection must not be null");
                    
                    // when two controls overlap their reboot requirement becomes
                    // both have to be true
                    if (controlData.Settable)
                    {
                        // RebootRequired stays true only while every settable contributor requires
                        // a reboot. A non-settable copy leaves it unchanged.
                        aggrControlData.RebootRequired &= controlData.RebootRequired;
                    }


                    // For example, existing {1, 2, 3} and new {2, 3, 4} give {2, 3}, which
                    // replaces the list. A one-value or empty intersection is kept only when the
                    // entry requires a reboot; otherwise the previous list stays.
                    var aggregatedSupportedValues = aggrControlData.SupportedValues.Intersect(controlData.SupportedValues).ToList();
                    if (aggregatedSupportedValues.Count > 1 || aggrControlData.RebootRequired)
                    {
                        // If the reboot is required, then we are not concerned 
                        // with whether there is overlap between the supported values
                        // this one is available when not settable, and this one is available when setting
                        // and if there is an overlap, then XTU should mark the value as settable

                        aggrControlData.SupportedValues = aggregatedSupportedValues;
                    }

                    // At this point we know we are additive on our values. If any are asserting as settable, then
                    // the control can be marked settable, and we have to get the active value from the device
                    // that hosts it
                    aggrControlData.Settable |= controlData.Settable;

                    if (realTimeDevice)
                    {
                        // If there are multiple real-time monitors providing current values for the same control,
                        // it will be the last writer who wins.
                        aggrControlData.Active = controlData.Active;
                    }

                    // Default is taken from a device flagged as supplying defaults, and the last
                    // such device wins. Other devices leave the Default of the entry's first
                    // device in place.
                    if (suppliesDefaultValue)
                    {
                        aggrControlData.Default = controlData.Default;
                    }
                }
                else if (!XtuTuning.IsGraphicsControl(controlData.ControlId) || (platfromDetect.IsiGfxPresent && XtuTuning.IsValidGrahpicsControl(controlData.ControlId, platfromDetect.IsGt4Enable)))
                {
                    // A new entry is added for non-graphics ids, or for graphics ids when
                    // integrated graphics is present and the id is valid for the detected
                    // configuration. A rejected graphics control leaves aggrControlData null and
                    // skips the checks below. SupportedValues is copied with ToList, so later
                    // intersections replace this copy, not the device's own list.
                    aggrControlData = new TuningControlData
                                      {
                                          ControlId = controlData.ControlId,
                                          RebootRequired = controlData.RebootRequired,
                                          Settable = controlData.Settable,
                                          Active = controlData.Active,
                                          Default = controlData.Default,
                                          SupportsDynamicMode = controlData.SupportsDynamicMode,
                                          SupportedValues = controlData.SupportedValues.ToList(),
                                          IsFavoredCore = controlData.IsFavoredCore
                                      };

                    // Once listed, later copies of the same id from other devices merge into this
                    // entry.
                    tuningControls.Add(aggrControlData);
                }

                //Now we want to do some sanity checking
                if (aggrControlData != null)
                {
                    //Make sure entries exist in the supported values
                    if (aggrControlData.SupportedValues.Count() > 0)
                    {
                        // For example, with supported {800, 900, 1000}, an Active of 950 becomes
                        // 1000 and an Active of 1200 becomes 1000.
                        if (!aggrControlData.SupportedValues.Contains(aggrControlData.Active))
                        {
                            //What's needed here is for the new active value to map to the lowest allowed value
                            decimal curActive = AlignToSupportedValues(aggrControlData.SupportedValues, aggrControlData.Active);
                            Log.LogImportant("- Active value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                                             aggrControlData.Active, ControlIdHelper.ControlIdToString(aggrControlData.ControlId), curActive);
                            aggrControlData.Active = curActive;
                        }

                        // Default is aligned the same way, independently of Active.
                        if (!aggrControlData.SupportedValues.Contains(aggrControlData.Default))
                        {
                            //What's needed here is for the new Default value to map to the lowest allowed value..
                            decimal curDefault = AlignToSupportedValues(aggrControlData.SupportedValues, aggrControlData.Default);
                            Log.LogImportant("- Default value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                                             aggrControlData.Default, ControlIdHelper.ControlIdToString(aggrControlData.ControlId), curDefault);
                            aggrControlData.Default = curDefault;
                        }
                    }
                    else
                    {
                        // Hardware device provided writable control, but zero supported values
                        Log.LogImportant("- Control {0} now has zero supported values, and is being marked Settable = false",
                                      ControlIdHelper.ControlIdToString(aggrControlData.ControlId));
                        // An empty supported list, coming from the device or from an intersection
                        // kept because a reboot is required, makes the control non-settable but
                        // leaves it listed.
                        aggrControlData.Settable = false;
                    }
                }
            }

            catch (Exception e)
            {
                // Logged only at information level, so a failed control does not stop Initialize
                // from moving on to the next one.
                Log.LogInformation(e.Message);
            }
        }

        /// <summary>
        /// This function will communicate with XTU service to fetch active value of each control
        /// and set the active value for all TuningControlData.This is helpful when values change 
        /// out-side XTU profile settings.
        /// </summary>
        public void RefreshActiveValuesFromHardware()
        {
            try
            {
                // The first device to report an id decides its value, because later devices add
                // only ids not already in the map.
                Dictionary<uint, decimal> activeValuesMap = new Dictionary<uint, decimal>();
                
                foreach (var curAccess in hardwareAccessDevices)
                {
                    try
                    {
                        Contract.Assert(curAccess.TuningControls != null, "Tuning controls collection must not be null");

                        var tempactiveValuesMap = curAccess.GetActiveValuesMap();
                        activeValuesMap = activeValuesMap.Concat(tempactiveValuesMap.Where(x => !activeValuesMap.Keys.Contains(x.Key))).ToDictionary(x => x.Key, x => x.Value);
                    }
                    catch(NotImplementedException e)
                    {
                        // A device that throws NotImplementedException simply contributes nothing.
                        // Other exceptions are logged as errors and the loop moves on to the next
                        // device.
                        Log.LogInformation(e.Message+ "Refresh active values from hardware not supported for {0}", curAccess);
                    }
                    
                    catch (Exception e)
                    {
                        Log.LogError(e.Message + " Exception caught while generating active value map");
                    }
                }

                foreach (KeyValuePair<uint, decimal> control in activeValuesMap)
                {
                    // Find the appropriate aggregate control
                    TuningControlData controlData = tuningControls.FirstOrDefault(x => x.ControlId == control.Key);

                    // Ids without a merged entry, such as ones removed by the filter, are ignored.
                    if (controlData !=null)
                    {
                        controlData.Active = control.Value;
                        // Out-of-range values are aligned as in InitializeHardwareControl. There
                        // is no empty-list check here, and an empty supported list sets Active to
                        // 0.
                        if (!controlData.SupportedValues.Contains(controlData.Active))
                        {
                            //What's needed here is for the new active value to map to the lowest allowed value...
                            decimal curValue = AlignToSupportedValues(controlData.SupportedValues,controlData.Active);
                            Log.LogImportant("- Active value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                                             controlData.Active, ControlIdHelper.ControlIdToString(controlData.ControlId),curValue);
                            controlData.Active = curValue;
                        }                 
                    }
                }
            }

            catch (Exception e)
            {
                // A failure in the update loop is logged and leaves the entries already updated as
                // they are.
                Log.LogError(e.Message + " Error while refreshing active values in Tuning Aggregation");
            }
        }
    }
}
