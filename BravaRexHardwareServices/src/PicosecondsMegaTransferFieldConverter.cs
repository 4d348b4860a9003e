using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    class PicosecondsMegaTransferFieldConverter : XmpFieldConverter
    {
        public PicosecondsMegaTransferFieldConverter()
        {

        }

        //  Kind of like a read just before we expect to get our value.
        public override void ConvertFromBytes(IEnumerable<byte> bytes)
        {
            if (bytes.Count() != 2) throw new ArgumentException($"Expected 2 bytes, but got {bytes.Count()}");
            Log.LogInformation($"Converting bytes {bytes.ElementAt(0)} and {bytes.ElementAt(1)}");
            // Little-endian, with byte 0 as the low byte.
            this.BytesValue = bytes.ElementAt(1) << 8 | bytes.ElementAt(0);
            Value = PicosecondsToMegaTransfers(bytes.ElementAt(0), bytes.ElementAt(1));
        }

        //  Responsible for returning a DDR transfer rate in MT/s given ps/c from the JEDEC SPD spec.
        public int PicosecondsToMegaTransfers(byte lsByte, byte msByte)
        {
            // A period of zero returns 0 rather than dividing by zero.
            int v = msByte << 8 | lsByte;
            // 2,000,000 / ps, e.g. 416 ps gives 4807 after truncation.
            return (v == 0) ? 0 : (int)((1m / (decimal)v) * 2000000);
        }

        //  Kind of like a write just before we will pass this into the system cache.
        public override IEnumerable<byte> ConvertToBytes(decimal value)
        {
            List<byte> bytes = new List<byte>();
            int timing = MegaTransfersToPicoseconds((int)value);
            this.Value = value;
            this.BytesValue = timing;
            bytes.Add((byte)(timing & 0xFF));
            // The high byte of the 16-bit period comes second to match the read order.
            bytes.Add((byte)(timing >> 8));

            return bytes;
        }
        public static int MegaTransfersToPicoseconds(int speed)
        {
            // Inverse of the read: 2,000,000 / MT/s, e.g. 4800 gives 416. A speed of zero returns
            // 0.
            decimal pst = (decimal)speed / 2000000;
            return pst == 0 ? 0 : (int)(1m / pst);
        }
    }
}
