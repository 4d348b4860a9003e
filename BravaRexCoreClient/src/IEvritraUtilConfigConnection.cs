/*
 * Exposes overclocking state, utility support, watchdog recovery, CPU frequency and a settable
 * profile level, plus an OcStateChanged event.
 */
namespace BravaRex.Core.Client
{
    using System;

    public interface IEvritraUtilConfigConnection
    {
        event Action OcStateChanged;

        bool WatchdogRecovery { get; }

        bool EvritraUtilitySupported { get; }

        bool OverclockingEnabled { get; }

        int MaximumProfileLevel { get; }

        int OcProfileLevel { get; set; }

        decimal CpuFrequency { get; }
    }
}
