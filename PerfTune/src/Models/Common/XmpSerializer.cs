/*
 * Converts an XMP profile to and from an XML string through the serializable copy types. Serialize
 * copies each control's type, name and value into a new list, enumerating the controls once.
 * Deserialize returns the copy type, not IXmpControlInfo objects.
 */
using BravaRex.Common;
using System.Collections.Generic;
using System.Linq;

namespace PerfTune.Models.Common
{
  public static class XmpSerializer
  {
    public static string Serialize(string name, DRAMType dtype, IEnumerable<IXmpControlInfo> controls)
    {
      SerializableXmpProfile serializableXmpProfile = new SerializableXmpProfile();
      serializableXmpProfile.Name = name;
      serializableXmpProfile.DRAMType = dtype;
      serializableXmpProfile.Controls = controls.Select(x => new SerializableXmpControlInfo()
      {
        XmpControlType = x.XmpControlType,
        Name = x.Name,
        Value = x.Value
      }).ToList<SerializableXmpControlInfo>();
      return XmlSerializationHelper.SerializeToXml(serializableXmpProfile);
    }

    public static SerializableXmpProfile Deserialize(string profile)
    {
      return XmlSerializationHelper.DeserializeObject<SerializableXmpProfile>(profile);
    }
  }
}
