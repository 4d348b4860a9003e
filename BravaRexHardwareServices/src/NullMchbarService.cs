/*
 * Implements IMchBarService without touching hardware. Reads always return 0, and writes only log
 * the offset and value, then return 0.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;

    public class NullMchbarService : IMchBarService
    {
        public NullMchbarService()
        {
        }

        /// <summary>
        /// Read MCHBAR value
        /// </summary>
        /// <param name="offset">Mch bar offset</param>
        /// <returns>Always 0</returns>
        public uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes)
        {
            return 0;
        }

        public uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes)
        {
            Log.LogInformation("WriteMchbarOffset called for offset: " + offset.ToString() + " for value: " + value.ToString());
            return 0;
        }
    }
}
