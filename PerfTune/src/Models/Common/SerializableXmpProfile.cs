/*
 * Serializable XMP profile: name, DRAM type and control copies, used by XmpSerializer.
 */
using BravaRex.Common;
using System;
using System.Collections.Generic;

namespace PerfTune.Models.Common
{
  [Serializable]
  public class SerializableXmpProfile
  {
    public string Name;
    public DRAMType DRAMType;
    public List<SerializableXmpControlInfo> Controls;
  }
}
