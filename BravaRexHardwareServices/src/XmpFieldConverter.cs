/*
 * Base for field converters: holds the decoded Value and the packed BytesValue, and its virtual
 * conversions throw NotSupportedException unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
  public class XmpFieldConverter : IXmpFieldConverter
   {
    public decimal Value { get; protected set; }
    public int BytesValue { get; protected set; }

    public virtual void ConvertFromBytes(IEnumerable<byte> bytes)
     {
      throw new NotSupportedException();
     }

    public virtual IEnumerable<byte> ConvertToBytes(decimal value)
     {
      throw new NotSupportedException();
     }

    public virtual IEnumerable<byte> ConvertToBytes(decimal value, int frequency)
     {
      throw new NotSupportedException();
     }

    public virtual bool TestByteConversion(decimal value, int frequency)
     {
      throw new NotSupportedException();
     }

    /// <summary>
    /// Reads a byte as a signed 8-bit value: 0xFF gives -1, 0x80 gives -128, and 0x7F stays 127.
    /// </summary>
    protected int TwosComplement(byte value)
     {
      return (value & 0x80) == 0 ? value : (~(value - 1) & 0xFF) * -1;
     }
   }
}
