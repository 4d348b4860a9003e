/*
 * An internal contract: list the available profiles, get a profile's controls by id, and apply
 * uint-to-decimal control pairs.
 */
using System.Collections.Generic;
using PerfTune.Models;
using PerfTune.Models.Common;

namespace PerfTune
{
    internal interface IXmpModel
    {
        XmpTuningRequestResult ApplyProfile(IEnumerable<KeyValuePair<uint, decimal>> controlsToTune);
        IEnumerable<XmpProfileKey> GetAvailableProfiles();
        IEnumerable<XmpControlInfo> GetControlsForProfile(int id);
    }
}
