/*
 * Holds a control id, a decimal value and an enabled flag.
 */
namespace BravaRex.XtuApplication
{
    public class DependencyItem
    {
        public uint ControlId { get; set; }

        public decimal Value { get; set; }

        public bool Enabled { get; set; }
    }
}
