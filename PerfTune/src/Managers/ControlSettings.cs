/*
 * Holds per-control settings keyed by id, seeded from an XML list embedded in the assembly and
 * extended at run time through CreateState. GetState accepts either a numeric id, which it first
 * translates to a control name, or a key used as it stands.
 */
using BravaRex.Common;
using PerfTuneCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PerfTune.Managers
{
  public class ControlSettings : IControlSettings
  {
    private const string InitialSettingsFileName = "InitialControlSettings.xml";
    private Dictionary<string, ControlState> controls = new Dictionary<string, ControlState>();

    public ControlSettings()
    {
      try
      {
        using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PerfTune.Initialization.InitialControlSettings.xml"))
        {
          using (StreamReader streamReader = new StreamReader(manifestResourceStream))
          {
            // Any failure here, such as a missing resource, bad XML or two entries sharing an Id
            // in ToDictionary, is logged and leaves the dictionary empty.
            List<ControlState> controlStateList = (List<ControlState>) StringHelpers.DeserializeObject(streamReader.ReadToEnd(), typeof (List<ControlState>));
            this.controls = controlStateList.ToDictionary(p => p.Id, p => p);
          }
        }
      }
      catch (Exception ex)
      {
        Log.LogError(ex?.ToString() + "Exception occurred loading initial control settings");
      }
    }

    public ControlState GetState(string controlId)
    {
      Contract.Assert(!string.IsNullOrEmpty(controlId), "controlId must not be null");
      string lookupString = controlId;
      uint numericId;
      if (uint.TryParse(controlId, out numericId))
      {
        lookupString = ControlIdHelper.ControlIdToControlName(numericId);
      }
      else
      {
        Log.LogError("Control Name Lookup failed for id: " + controlId);
      }

      // The translated name is tried first and then the raw id, so "7" finds an entry keyed by its
      // mapped name or, failing that, by "7"; null comes back when neither matches.
      if (this.controls.ContainsKey(lookupString))
      {
        Contract.Assert(this.controls[lookupString] != null, "lookupString must have valid controls");
        return this.controls[lookupString];
      }

      if (!this.controls.ContainsKey(controlId))
      {
        return null;
      }

      Contract.Assert(this.controls[controlId] != null, "controlId must have valid controls");
      return this.controls[controlId];
    }

    public void CreateState(ControlState state)
    {
      if (string.IsNullOrEmpty(state.Id))
      {
        return;
      }

      // Dictionary.Add throws on an Id already present, and a null state already throws on the Id
      // check above.
      this.controls.Add(state.Id, state);
    }
  }
}
