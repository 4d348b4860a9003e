using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Defines the properties/locations of a particular field in an Xmp Profile, as well as the logic
    /// to lookup the data within the var bytes array.
    /// </summary>
    public class XmpProfileFieldDefinition
    {
        //  The function that will dictate how to convert bytes into a value.
        public IXmpFieldConverter Converter;

        //  The indices that represnt where this field is in the VarBytes function.
        public IEnumerable<uint> ProfileReadByteIndices;
        //  The indices that represnt where this field is in the VarBytes function.
        public IEnumerable<uint> ProfileWriteByteIndices;

        /// <summary>
        /// Read and write indices are kept apart because a converter may write a different byte
        /// count from the one it reads, such as three written against five read.
        /// </summary>
        public XmpProfileFieldDefinition(
            IXmpFieldConverter converter,
            IEnumerable<uint> profileReadByteIndices,
            IEnumerable<uint> profileWriteByteIndices
        ) {
            this.Converter = converter;
            this.ProfileReadByteIndices = profileReadByteIndices;
            this.ProfileWriteByteIndices = profileWriteByteIndices;
        }
    }
}
