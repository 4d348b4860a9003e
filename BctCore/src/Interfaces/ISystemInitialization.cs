/*
 * Disposable start-up contract: Initialize runs the start-up, and three flags report what loaded.
 */
using System;

namespace BctCore.Interfaces
{
    public interface ISystemInitialization : IDisposable
    {
        bool AcpiDriverLoaded { get; }

        bool IocBiosLoaded { get; }

        bool WatchdogLoaded { get; }

        void Initialize();
    }
}
