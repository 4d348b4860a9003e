/*
 * Lists the power schemes the system reports, maps each scheme's friendly name to its GUID, and
 * reads or sets the active scheme through PowerPlanModelUnmanagedMethods. The constructor fills
 * the name-to-GUID dictionary first and only then copies its keys into the name list. That list is
 * therefore a snapshot, and later changes to PowerPlan do not update it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PerfTune.Models
{
    public class PowerPlanModel : IPowerPlanModel
    {
        private List<string> powerPlanItems;
        private Dictionary<string, Guid> powerPlan = new Dictionary<string, Guid>();

        public PowerPlanModel()
        {
            GetGuidPlans();
            powerPlanItems = new List<string>(powerPlan.Keys);
        }

        public List<string> PowerPlanItems
        {
            get { return powerPlanItems; }
            set { powerPlanItems = value; }
        }

        public Dictionary<string, Guid> PowerPlan
        {
            get { return powerPlan; }
            set { powerPlan = value; }
        }

        /// <summary>
        /// Lazy iterator: the enumeration call runs only as the caller iterates. It asks for index
        /// 0, 1, 2 and so on, and stops at the first nonzero return code.
        /// </summary>
        public IEnumerable<Guid> GetAllPowerPlans()
        {
            var schemeGuid = Guid.Empty;
            var sizeSchemeGuid = (uint)Marshal.SizeOf(typeof(Guid));
            uint schemeIndex = 0;

            while (PowerPlanModelUnmanagedMethods.PowerEnumerateUM(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, (uint)AccessFlags.ACCESS_SCHEME,
                       schemeIndex, ref schemeGuid, ref sizeSchemeGuid) == 0)
            {
                // Guid is a value type, so each yielded item is a copy, and the next call that
                // fills schemeGuid does not change it.
                yield return schemeGuid;
                schemeIndex++;
            }
        }

        public void GetGuidPlans()
        {
            var result = GetAllPowerPlans();

            // A second scheme with the same friendly name makes Dictionary.Add throw. The
            // exception is written to the console and that scheme is left out, so of any
            // duplicates only the first is kept.
            foreach (var guid in result)
            {
                try
                {
                    powerPlan.Add(ReadFriendlyName(guid), guid);
                }
                catch (Exception e)
                {
                    Console.Write(e);
                }
            }
        }

        public void SetActivePowerPlan(Guid powerSchemeGuid)
        {
            var schemeguid = powerSchemeGuid;
            PowerPlanModelUnmanagedMethods.PowerSetActiveSchemeUM(IntPtr.Zero, ref schemeguid);
        }

        public Guid GetActivePowerPlan()
        {
            var pReference = IntPtr.Zero;
            // If the call or the read throws, this empty GUID is returned.
            Guid activeScheme = new Guid();

            try
            {
                PowerPlanModelUnmanagedMethods.PowerGetActiveSchemeUM(IntPtr.Zero, ref pReference);
                activeScheme = (Guid)Marshal.PtrToStructure(pReference, typeof(Guid));
            }
            catch (Exception e)
            {
                Console.Write(e);
            }

            return activeScheme;
        }

        private string ReadFriendlyName(Guid schemeGuid)
        {
            // The name is read into a 1024-byte buffer and decoded as a UTF-16 string, and the
            // finally block frees the buffer on every path.
            var sizeName = (uint)1024;

            var friendlyNamePtr = Marshal.AllocHGlobal((int)sizeName);
            try
            {
                PowerPlanModelUnmanagedMethods.PowerReadFriendlyNameUM(IntPtr.Zero, ref schemeGuid, IntPtr.Zero, IntPtr.Zero, friendlyNamePtr, ref sizeName);
                return Marshal.PtrToStringUni(friendlyNamePtr);
            }
            finally
            {
                Marshal.FreeHGlobal(friendlyNamePtr);
            }
        }

        public enum AccessFlags : uint
        {
            ACCESS_SCHEME = 16,
            ACCESS_SUBGROUP = 17,
            ACCESS_INDIVIDUAL_SETTING = 18
        }
    }
}
