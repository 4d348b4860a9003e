using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Interop.IccProxy;
using BravaRex.Common;

#pragma warning disable 1591 // Missing XML comment for publicly visible type or member
namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Reads and sets the base clock through IccSdk.dll. The list of allowed frequencies is built
    /// in 100 kHz steps from the minimum and maximum that the library reports.
    /// </summary>
    public class IccProxyService : IIccHardwareService
    {
        /// <summary>
        /// The underlying values must match the clock IDs passed to IccSdk.dll. Value 1 is the
        /// BCLK, which is the only ID that GetClockId returns.
        /// </summary>
        public enum ICC_HECI_CLOCK_ID
        {
            ICC_HECI_PCIE_CLOCK_ID = 0,
            ICC_HECI_BCLK_CLOCK_ID,
            ICC_HECI_WMPHY_CLOCK_ID,
        };

        public enum ICC_SET_CLOCK_SETTING_TYPE
        {
            ICC_SET_CLOCK_SETTING_TYPE_PERMANENT = 0,
            ICC_SET_CLOCK_SETTING_TYPE_DYNAMIC,
        }

        [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        public struct ICC_SET_CLOCK_SETTINGSEx
        {
            public UInt32 UserFrequency; /* holds user value (in Hz) */
            public Byte SscPercent; /* Set percentage for SSC to be applied */
            public bool SetToDefault; /* Setting Should be lost after reboot */
            public bool ForcePowerFlow; /* Power Sequence should be made. Should ignore BIOS Lock */
        };

        /// <summary>
        /// The field order and types must match the native structure, because it is filled by
        /// reference through P/Invoke.
        /// </summary>
        [StructLayout(LayoutKind.Sequential), SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        public struct ICC_GET_CLOCK_SETTINGSEx
        {
            public UInt32 Frequency; /* in HZ */
            public UInt32 UserFrequency; /* in HZ */

            public UInt32 MaxFrequency; /* Maximum Frequency On PCIE Clock is 100 MHZ */
            public UInt32 MinFrequency;

            public Byte SscMode; /* 0-OFF, 1-Down spread / 2-Center spread , 3-Up spread */
            public Byte SscPercent; /* 0 - Off, valid range is 0.5% to 1.25% in 0.05% steps */
            public Byte MaxSscPercent; /* Maximum SSC percent that can be set */
            public UInt16 CurrentFlags; /* 0 Enabled/Disabled, 1 Locked/Unlocked, 2 Power Cycle Needed, 3 Invalid Data, 4 Reset cycle pending */
            public UInt16 SupportFlags; /* 0 - wmPHY clock control command support status , 1 Locked/UnLocked , 2 Frequency Limited */
        }

        //
        // Summary:
        //     Wrapper Function to Stop/Start the PCIE/GT/BCLK at runtime
        //
        // Returns:
        //     0 (ICC_API_SUCCESS) : SUCCESS
        //      Any non-zero value implies error -  Refer ::ICC_API_RET_VALS
        //
        // Remarks:
        //     PCIE Clock can be set to 100 MHz frequency.
        //     GT Clock can be set to 400 MHz or 533 MHz.
        //     BCLK Clock can be set to any of intermediate value in 100 kHz steps between 99.3 to 102.7 MHz.
        //
        [DllImport("IccSdk.dll")]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
        public static extern UInt32 IccLibSetCurrentClockSettingsWrapperEX(
            ICC_HECI_CLOCK_ID clockId,
            ref ICC_SET_CLOCK_SETTINGSEx clockSettings,
            ICC_SET_CLOCK_SETTING_TYPE type);

        //
        // Summary:
        //     Wrapper Function to read the current PCIE/GT/BCLK clock settings
        //
        // Returns:
        //     0 (ICC_API_SUCCESS) : SUCCESS
        //      Any non-zero value implies error -  Refer ::ICC_API_RET_VALS
        //
        [DllImport("IccSdk.dll")]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
        public static extern UInt32 IccLibGetCurrentClockSettingsWrapper(
            ICC_HECI_CLOCK_ID clockId,
            ref ICC_GET_CLOCK_SETTINGSEx clockSettings);

        //
        // Summary:
        //     Wrapper Function to Stop/Start the PCIE/GT/BCLK at runtime
        //
        // Returns:
        //     0 (ICC_API_SUCCESS) : SUCCESS
        //      Any non-zero value implies error -  Refer ::ICC_API_RET_VALS
        //
        // Remarks:
        //     PCIE Clock can be set to 100 MHz frequency.
        //     GT Clock can be set to 400 MHz or 533 MHz.
        //     BCLK Clock can be set to any of intermediate value in 100 kHz steps between 99.3 to 102.7 MHz.
        //
        [DllImport("IccSdk.dll")]
        [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        public static extern UInt32 IccLibSetCurrentClockSettingsWrapper(
            ICC_HECI_CLOCK_ID clockId,
            ref ICC_SET_CLOCK_SETTINGSEx clockSettings);

        //
        // Summary:
        //     Get the Error string based on the error code
        //
        // Parameters:
        //   errorCode:
        //     Error Code from the enum _IccApiRetVals_
        //
        // Returns:
        //     pointer to String
        //
        [DllImport("IccSdk.dll", CharSet = CharSet.Ansi, EntryPoint = "GetErrorStringByCode")]
        [SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
        [SuppressMessage("Microsoft.Design", "CA1060:MovePInvokesToNativeMethodsClass")]
        public static extern IntPtr GetErrorStringByCode(UInt32 errorCode);

        /// <summary>
        /// Filled by GetClockFrequencies and read by UpdateClosestFrequency. Entries are only
        /// appended, never cleared.
        /// </summary>
        private List<UInt64> platformfrequencyList = new List<ulong>();

        /// <summary>
        /// Returns only the BCLK ID, whatever usage is passed in.
        /// </summary>
        public IEnumerable<UInt32> GetClockId(IccClockUsage usage)
        {
            List<UInt32> retVal = new List<UInt32>();
            retVal.Add(bclkId);
            return retVal;
        }

        public IEnumerable<UInt64> GetClockFrequencies(UInt32 clockId)
        {
            UInt32 result = 3;
            List<UInt64> frequencyList = new List<UInt64>();
            ICC_GET_CLOCK_SETTINGSEx currentSettings = new ICC_GET_CLOCK_SETTINGSEx();
            result = IccLibGetCurrentClockSettingsWrapper((ICC_HECI_CLOCK_ID)clockId, ref currentSettings);
            // The library's text for the result code is logged on success as well as on failure.
            IntPtr errorstrptr = GetErrorStringByCode(result);
            string errstr = Marshal.PtrToStringAnsi(errorstrptr); 
            Log.LogInformation("GetClockFrequenciesX64 : Error String : {0}", errstr);

            Log.LogInformation("Minimum Frequency- {0}; Maximum Frequency- {1}", currentSettings.MinFrequency, currentSettings.MaxFrequency);
            var clkrange = new _ICC_CLOCK_RANGES();
            clkrange.FrequencyMax = (uint)currentSettings.MaxFrequency;
            clkrange.FrequencyMin = (uint)currentSettings.MinFrequency;

            // The range is logged before this check, so on a failed read the logged minimum and
            // maximum come from a zeroed struct.
            if (result != IccApiSuccess)
            {
                throw new InvalidOperationException(string.Format("Failed IccLibGetCurrentClockSettingsEx: {0}", result));
            }

            // A fixed clock yields a one-item list holding just that frequency.
            if (clkrange.FrequencyMax == clkrange.FrequencyMin)
            {
                        frequencyList.Add(clkrange.FrequencyMin);
            }
            else
            {
                // Steps up from the minimum in 100 kHz increments and stops at the maximum. For
                // example, min 99,300,000 and max 99,600,000 give 99.3, 99.4, 99.5 and 99.6 MHz.
                // If max - min is not a multiple of the step, the last value is the highest step
                // below the maximum.
                uint k = 0;
                k = clkrange.FrequencyMin + bclkMultiplier;
                frequencyList.Add(clkrange.FrequencyMin);
                while (result == IccApiSuccess && k <= clkrange.FrequencyMax)
                {
                    if (k > frequencyList[0])
                    {
                        frequencyList.Add(k);
                    }

                    if (k == clkrange.FrequencyMax)
                    {
                        break;
                    }
                    else
                    {
                        k = k + bclkMultiplier;
                    }
                }
            }
            // The same range is also appended to the shared list that SetRuntimeClockSetting
            // depends on. Each call to this method adds another copy of the steps.
            UpdatePlatformFrequencyListX64(clkrange);
            return frequencyList;
        }

        /// <summary>
        /// Returns the current frequency in Hz. It returns 0 when the library call fails, rather
        /// than throwing.
        /// </summary>
        public UInt64 ReadRuntimeClockSetting(UInt32 clockId)
        {
            ICC_GET_CLOCK_SETTINGSEx clockSettings = new ICC_GET_CLOCK_SETTINGSEx();
            UInt32 result = 3;
            result = IccLibGetCurrentClockSettingsWrapper((ICC_HECI_CLOCK_ID)clockId, ref clockSettings);
            IntPtr errorstrptr = GetErrorStringByCode(result);
            string errstr = Marshal.PtrToStringAnsi(errorstrptr);
            Log.LogInformation("ReadRuntimeClockSetting : Error String : {0}", errstr);

            if (result == IccApiSuccess)
            {
                return clockSettings.Frequency;
            }
            return 0;
        }

        /// <summary>
        /// Rounds the request down to a listed step before setting it. GetClockFrequencies must
        /// have run first, or the lookup has no entries.
        /// </summary>
        public void SetRuntimeClockSetting(UInt32 clockId, UInt64 frequency)
        {
            ICC_SET_CLOCK_SETTINGSEx gtClockSettings = new ICC_SET_CLOCK_SETTINGSEx();
            UInt32 result = 31;

            try
            {
                // The narrowing cast to uint keeps frequencies up to about 4.29 GHz. A listed BCLK
                // value fits.
                gtClockSettings.UserFrequency = (uint)UpdateClosestFrequency(frequency);
                gtClockSettings.SetToDefault = false;
                gtClockSettings.SscPercent = 30;
                gtClockSettings.ForcePowerFlow = true;

                // The dynamic setting type is used, and SetToDefault is false.
                result = IccLibSetCurrentClockSettingsWrapperEX((ICC_HECI_CLOCK_ID)clockId, ref gtClockSettings, ICC_SET_CLOCK_SETTING_TYPE.ICC_SET_CLOCK_SETTING_TYPE_DYNAMIC);
                IntPtr errorstrptr = GetErrorStringByCode(result);
                string errstr = Marshal.PtrToStringAnsi(errorstrptr);
                Log.LogInformation("SetRuntimeClockSetting : Error String : {0}", errstr);
            }
            catch (Exception e)
            {
                Log.LogError("Exception caught on IccLibSetCurrentClockSettingsWrapper({0}, (Freq = {1}, SscPct = {2}))", clockId, gtClockSettings.UserFrequency, gtClockSettings.SscPercent);
                Log.LogError(e.ToString());
                throw;
            }

            if (result != IccApiSuccess)
            {
                throw new InvalidOperationException(string.Format("Failed at SetRuntimeClockSetting: {0}", result));
            }
        }

        /// <summary>
        /// Returns the last listed frequency that is at or below the request. When the request is
        /// below every entry, or the list is empty, FindLastIndex returns -1 and the indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private UInt64 UpdateClosestFrequency(UInt64 frequency)
        {
            int index = platformfrequencyList.FindLastIndex((item) => { return item <= frequency; });

            return platformfrequencyList[index];
        }

        /// <summary>
        /// Update closest Frequency values
        /// </summary>
        /// <param name="range"></param>
        private void UpdatePlatformFrequencyListX64(_ICC_CLOCK_RANGES range)
        {
            // This builds the same stepping as GetClockFrequencies, but appends to the instance
            // list.
            if (range.FrequencyMax == range.FrequencyMin)
            {
                        platformfrequencyList.Add(range.FrequencyMin);
            }
            else
            {
                uint k = 0;
                platformfrequencyList.Add(range.FrequencyMin);
                k = range.FrequencyMin + bclkMultiplier;
                while (k <= range.FrequencyMax)
                {
                    if (k > platformfrequencyList[0])
                    {
                        platformfrequencyList.Add(k);
                    }

                    if (k == range.FrequencyMax)
                    {
                        break;
                    }
                    else
                    {
                        k = k + bclkMultiplier;
                    }
                }
            }
        }
        private static uint bclkId = 1;
        private const uint bclkMultiplier = 100000;
        private const UInt32 IccApiSuccess = 0;
    }
}
#pragma warning restore 1591 // Missing XML comment for publicly visible type or member
