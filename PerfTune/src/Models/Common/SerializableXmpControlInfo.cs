/*
 * Serializable copy of one XMP control: its control type, name and decimal value.
 */
using BravaRex.Common;
using System;

namespace PerfTune.Models.Common
{
  [Serializable]
  public class SerializableXmpControlInfo
  {
    public ControlIdHelper.XmpControls XmpControlType;
    public string Name;
    public Decimal Value;
  }
}
