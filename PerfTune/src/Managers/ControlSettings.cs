using BravaRex.Common;
using PerfTuneCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PerfTune.Managers
{
  /// <summary>
  /// Looks up display settings by control name or raw id.
  /// </summary>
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
            string serializedObj = streamReader.ReadToEnd();
            // A duplicate Id in the resource makes ToDictionary throw. The error is logged and the
            // dictionary is left empty.
            List<ControlState> controlStateList = (List<ControlState>) StringHelpers.DeserializeObject(serializedObj, typeof (List<ControlState>));
            this.controls = controlStateList.ToDictionary<ControlState, string, ControlState>((Func<ControlState, string>) (p => p.Id), (Func<ControlState, ControlState>) (p => p));
          }
        }
      }
      catch (Exception ex)
      {
        Log.LogError((ex != null ? ((object) ex).ToString() : (string) null) + "Exception occurred loading initial control settings");
      }
    }

    public ControlState GetState(string controlId)
    {
      Contract.Assert(!string.IsNullOrEmpty(controlId), "controlId must not be null");
      string str = controlId;
      uint result;
      // Numeric ids are mapped to control names first. Non-numeric ids are used as they are, after
      // an error is logged.
      if (uint.TryParse(controlId, out result))
      {
        str = ControlIdHelper.ControlIdToControlName(result);
      }
      else
      {
        Log.LogError("Control Name Lookup failed for id: " + controlId);
      }

      if (this.controls.ContainsKey(str))
      {
        Contract.Assert(this.controls[str] != null, "lookupString must have valid controls");
        return this.controls[str];
      }

      // Falls back to looking up by the raw id string, for states added by CreateState under
      // numeric ids.
      if (!this.controls.ContainsKey(controlId))
      {
        return (ControlState) null;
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

      // Add throws on a duplicate Id. States without an Id are silently ignored.
      this.controls.Add(state.Id, state);
    }
  }
}
