/*
 * Reads register fields through an IMsrAccess object. Initialize walks every MsrFieldId, and for
 * each one the platform supports it stores an MsrItem with its names and value in MsrItems.
 * ReadCpuInfo builds a text report: the raw info first, then a table of each distinct register
 * address behind the supported fields with its current value. Initialize falls back to the IoC
 * container when no access object was injected. ReadCpuInfo uses the field directly, so it needs a
 * non-null access object.
 */
using System;
using System.Linq;
using System.Text;
using BctCore.Interfaces;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Microsoft.Practices.Unity;
using BctCore.DataStructures;
using System.Collections.Generic;

namespace BctCore.Models
{
    public class MsrModel : IMsrModel
    {
        public class MsrData
        {
            public string Address { get; set; }
            public string Value { get; set; }
        }

        private IMsrAccess msrAccess;

        public MsrModel(IMsrAccess access)
        {
            this.MsrItems = new List<MsrItem>();
            this.msrAccess = access;
        }

        public List<MsrItem> MsrItems
        {
            get;
            private set;
        }

        public string ReadCpuInfo()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("[CPUINFO]\r\n");

            builder.Append(this.msrAccess.ReadRawInfo());

            // Several fields can share one register address, so a set keeps each address once, and
            // each register is read only once.
            HashSet<ulong> addrs = new HashSet<ulong>();

            foreach (MsrFieldId id in Enum.GetValues(typeof(MsrFieldId)))
            {
                try
                {
                    if (this.msrAccess.IsMsrValidForThisPlatform(id))
                    {
                        addrs.Add(this.msrAccess.GetFieldInfo(id).Address);
                    }
                }
                catch
                {
                    // A field whose validity check or lookup throws is skipped without logging,
                    // unlike in Initialize, where the exception is logged.
                    continue;
                }
            }

            List<MsrData> msrdata = new List<MsrData>();

            foreach (ulong msr in addrs)
            {
                // Address and value are both written as uppercase hex with a 0x prefix; for
                // example, address 412 becomes "0x19C".
                msrdata.Add(new MsrData { Address = string.Format("0x{0:X}", msr), Value = string.Format("0x{0:X}", this.msrAccess.ReadMsr(msr)) });
            }
            
            builder.Append("\r\n@\r\n");
            builder.Append("\r\n[RAWMSR]\r\n");

            builder.Append(TableReader<MsrData>.WriteItems(msrdata));

            return builder.ToString();
        }

        [InjectionMethod]
        public void Initialize()
        {
            if (this.msrAccess == null)
            {
                this.msrAccess = IoC.Resolve<IMsrAccess>();
            }

            foreach (MsrFieldId msrid in Enum.GetValues(typeof(MsrFieldId)))
            {
                try
                {
                    MsrItem item = new MsrItem();
                    // XtuName is set before the platform check, but the item is added only after
                    // its BIOS name and value have been read without error.
                    item.XtuName = msrid.ToString();

                    if (this.msrAccess.IsMsrValidForThisPlatform(msrid))
                    {
                        item.BiosName = this.msrAccess.GetFieldInfo(msrid).Name;
                        item.Value = (int)this.msrAccess.ReadMsr(msrid);
                        this.MsrItems.Add(item);
                    }
                }
                catch (Exception e)
                {
                    // An exception for one field is logged and the loop moves on, so one failing
                    // field does not stop the others; an item that was half filled when the
                    // exception hit is not added.
                    Log.LogError(e, "Exception when working with field: " + msrid.ToString());
                }
            }
        }
    }
}
