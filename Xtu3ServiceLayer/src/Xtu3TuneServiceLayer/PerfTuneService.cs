/*
 * Creates the client library used to talk to the tuning service and registers it in the IoC
 * container, where the service-layer models resolve it, so this object must be built before them.
 * Its members pass initialization, shutdown, platform compatibility and watchdog queries through
 * to that client. Start, UIHasPermission and ApplyErrorsExist only return fixed answers.
 */
using System.Collections.Generic;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Profile;
using BravaRex.Core.Client;
using BravaRex.Common;
using PerfTuneCommon.Interfaces;

namespace Xtu3TuneServiceLayer
{
    public class PerfTuneService : IPerfTuneService
    {
        private IClientLibrary client;

        public PerfTuneService()
        {
            this.Status = ServiceStatus.Unknown;

            Metadata = new Dictionary<string, string>();

			client = new ClientLibrary();

            IoC.RegisterInstance(typeof(IClientLibrary), client);
        }

        public bool HasPlatformCompatibilityCodes
        {
            get
            {
                SystemCompatibility status = this.client.ServiceInfo.GetSystemCompatibilityFlags();

                // The result is true only when the flags are exactly Compatible or exactly
                // OverrideDisallowed; any other value, a combination of flags included, gives
                // false.
                if (status != SystemCompatibility.Compatible 
                    && SystemCompatibility.OverrideDisallowed != status)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Gets the collective issues that can happen, good for debugging
        /// </summary>
        /// <returns></returns>
        public List<string> ListPlatformCompatibilityIssues()
        {
            return this.client.ServiceInfo.ListPlatformCompatibilityIssues();
        }

        public SystemCompatibility GetSystemCompatibilityFlags()
        {
            return this.client.ServiceInfo.GetSystemCompatibilityFlags();
        }

        public bool IsWatchdogSupported
        {
            get
            {
                if (client == null || client.ServiceInfo == null)
                {
                    // This is probably an error
                    return false;
                }
                // The result is compared as text, so only a value whose string form is exactly
                // "True" counts as present.
                var watchdogPresent = client.ServiceInfo.WatchdogTimer.IsWatchdogTimerPresent().ToString();
                if (watchdogPresent == "True")
                {
                    return true;
                }
                return false;
            }
        }

        public Dictionary<string, string> Metadata { get; private set; }

        public ServiceStatus Status { get; set; }

        public bool WatchdogError { get; private set; }

        public bool ApplyErrors { get; private set; }

        public void Initialize()
        {
            // Connects without direct connect and with an empty simulation file name.
            client.Initialize(false, string.Empty);
        }

        public void Initialize(bool directConnect, string simulationFile)
        {
            client.Initialize(directConnect, simulationFile);
        }

        public bool UIHasPermission()
        {
            // We've already got permission from the OS
            return true;
        }

        public void Stop()
        {
            client.Close();
        }

        public void Start()
        {
            // Nothing to do here, TuneService is always running
            this.Status = ServiceStatus.Running;
        }

        public bool ApplyErrorsExist()
        {
            return false;
        }

		private bool BypassPlatformDetect()
		{
			try
			{
				// Looks for a file called OverridePlatformDetect in the directory of this
				// assembly's first module. Its presence alone returns true and its content is
				// never read. Any error while building the path or checking for the file is logged
				// and gives false.
				string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "\\OverridePlatformDetect";

				if (System.IO.File.Exists(path))
				{
					return true;
				}

			}
			catch (System.Exception ex)
			{
				Log.LogError("Error occurred while attempting to check for platform detect override", ex);
			}

			return false;
		}    
     }
}
