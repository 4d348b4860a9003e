/*
 * Exposes two driver wrapper service types to other local processes through named pipe endpoints
 * on the IDriverWrapper contract, and closes them on disposal. RegisterHosts creates and opens
 * both hosts with one shared binding. A failure on either host is logged without stopping the
 * other, and Dispose closes whichever hosts exist.
 */
using System;
using System.ServiceModel;
using BravaRex.Common;

namespace BctServiceCore
{
    public class BctServiceCore : IDisposable
    {
        private ServiceHost acpiDriverServiceHost;
        private ServiceHost watchdogDriverServiceHost;

        public BctServiceCore()
        {
        }
             
        public void RegisterHosts()
        {
            // Both endpoints share this binding, so any setting here applies to both hosts.
            NetNamedPipeBinding driverWrapperBinding = new NetNamedPipeBinding();
            driverWrapperBinding.ReceiveTimeout = TimeSpan.MaxValue;
            // Mono's named-pipe client works only with a streamed binding, and Mono's listener spins
            // without answering on a timeout past int.MaxValue milliseconds (24.8 days).
            driverWrapperBinding.TransferMode = TransferMode.Streamed;
            driverWrapperBinding.ReceiveTimeout = TimeSpan.FromMilliseconds(int.MaxValue);

            try
            {
                Log.LogInformation("Initializing ACPI driver wrapper service host");
                // An exception from construction or Open is logged and swallowed, so the watchdog
                // host below is still attempted.
                acpiDriverServiceHost = new ServiceHost(typeof(AcpiDriverWrapper));
                acpiDriverServiceHost.AddServiceEndpoint(typeof(IDriverWrapper), driverWrapperBinding, @"net.pipe://localhost/BiosEnablementTool/AcpiDriverWrapper");
                acpiDriverServiceHost.Open();
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to open ACPI driver service host");
            }

            try
            {
                Log.LogInformation("Initializing watchdog driver service host");
                // As with the ACPI host, failure is only logged, so a caller cannot tell from
                // RegisterHosts whether either host opened.
                watchdogDriverServiceHost = new ServiceHost(typeof(WatchdogDriverWrapper));
                watchdogDriverServiceHost.AddServiceEndpoint(typeof(IDriverWrapper), driverWrapperBinding, @"net.pipe://localhost/BiosEnablementTool/WatchdogDriverWrapper");
                watchdogDriverServiceHost.Open();
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to open Watchdog driver service host");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Hosts are closed only on the disposing path; the null checks cover hosts never created,
        /// for example when RegisterHosts was not called.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (acpiDriverServiceHost != null)
                {
                    acpiDriverServiceHost.Close();
                }
                if (watchdogDriverServiceHost != null)
                {
                    watchdogDriverServiceHost.Close();
                }
            }
        }
    }
}
