/*
 * Keeps auto tune DAP control states keyed by control id. Callers can list the ids or fetch one
 * state, and the whole set can be replaced from a file that holds a serialized list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PerfTune;
using PerfTuneCommon;
using BravaRex;
using BravaRex.Common;
using XtuCoreClient;
using PerfTuneCommon.Interfaces;
using System.Timers;

namespace PerfTune.Managers
{
    // Stores auto tune DAP parameters that have been requested.
    public class AutoTuneDapSettings : IAutoTuneDapSettings
    {

        // ( controlId , ControlState ) pairs
        private Dictionary<string, ControlState> controls = new Dictionary<string, ControlState>();


        // ctor
        // -------------------------------------------
        public AutoTuneDapSettings()
        {



        }


        // Return a list of Id's
        // -------------------------------------------

        public List<string> Ids
        {
            get
            {
                // Builds a new list on each read, so callers can change it without touching the
                // stored states.
                List<string> ids = new List<string> ();
                controls.ForEach((p) => ids.Add(p.Key));
                return ids;
            }
        }


        public ControlState GetState(string controlId) 
        {
            Error.Check(!String.IsNullOrEmpty(controlId));
            // An unknown id returns null rather than failing, and a stored entry is checked to be
            // non-null before it is returned.
            if (controls.ContainsKey(controlId))
            {
                Error.Check(controls[controlId] != null);
                return controls[controlId];
            }
            return null;
        }


        // Deserializes an xml document into a list of ControlState objects
        // -------------------------------------------
        private void LoadSettings (string path)
        {
            // A null result is treated as a read failure.
            List<ControlState> states = (List<ControlState>)StringHelpers.DeserializeFile(path, typeof(List<ControlState>));
            if (states != null)
            {
                // Replaces every earlier state, and ToDictionary throws if two states share an Id
                // or an Id is null.
                controls = states.ToDictionary(p => p.Id);
            }
            else
            {
                // The earlier states are kept when the file cannot be read.
                Logging.LogError("Error desrializing file: " + path);
            }
        }


    }


}
