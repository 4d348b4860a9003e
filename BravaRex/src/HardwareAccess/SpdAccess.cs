using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The memory modules as the hardware services' SPD service reads them (once, when built),
    /// and the values of their first two XMP profiles.
    /// </summary>
    public class SpdAccess : ISPDAccess, IXmpDataAccess
    {
        private readonly ISPDService spd;

        public SpdAccess(ISPDService spd)
        {
            this.spd = spd;
            spd.Initialize();
        }

        public IEnumerable<ISPDSlot> Slots => spd.Slots;

        public IEnumerable<IXMPSlot> XmpSlots => spd.XmpSlots;

        public IEnumerable<XmpControlData> Profile1Values => ProfileValues(0);

        public IEnumerable<XmpControlData> Profile2Values => ProfileValues(1);

        /// <summary>
        /// Every field the profile holds in every slot; Value is the formatted value in units of
        /// 10^-Precision.
        /// </summary>
        private IEnumerable<XmpControlData> ProfileValues(uint profileIndex)
        {
            var values = new List<XmpControlData>();
            foreach (IXmpProfile profile in XmpSlots.SelectMany(s => s.XmpProfiles).Where(p => p.Index == profileIndex))
            {
                foreach (ControlIdHelper.XmpControls control in XmpAccess.Fields)
                {
                    if (XmpAccess.TryRead(profile, control, out decimal value))
                    {
                        uint precision = XmpAccess.Precision(control);
                        values.Add(new XmpControlData
                        {
                            ControlId = ControlIdHelper.GetXmpControlId(control, profile.Index, profile.Slot),
                            Precision = precision,
                            Value = (uint)(value * (decimal)System.Math.Pow(10, precision)),
                            FormattedValue = value
                        });
                    }
                }
            }

            return values;
        }
    }
}
