/*
 * Plain data holder that MsrModel fills with a field's two names and its value read as an int.
 */
namespace BctCore.DataStructures
{
    public class MsrItem
    {
        public string BiosName { get; set;  }

        public string XtuName { get; set; }

        public int Value { get; set; }

        public string DisplayValue { get; set; }
    }
}
