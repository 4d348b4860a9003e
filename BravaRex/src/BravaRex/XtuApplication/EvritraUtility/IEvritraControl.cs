/*
 * Declares contracts for a button whose enabled state can be monitored and re-evaluated with a
 * change event, for per-level profiles of tuning proposals and colors, and for a lighting color
 * with a maximum allowed profile.
 */
using System;
using System.Collections.Generic;


namespace BravaRex.XtuApplication.EvritraUtility
{
    public interface IOcButton
    {
        bool OcEnabled { get; }        
        event Action<bool> OcEnabledChanged;
        void StartMonitoring();
        void EvaluateButtonState();
    }

    public interface IEvritraProfiles
    {
        int ProfileLevelsSupported { get; }
        IEnumerable<TuningProposal> GetProfile(int profileLevel);
        uint GetProfileColor(int profileLevel);
    }

    public interface IEvritraControl
    {
        bool ControlSupported { get; }
        int MaximumAllowedProfile { get; }
        uint GetLightingColor();
        void SetLightingColor(uint color);
    }    
}
