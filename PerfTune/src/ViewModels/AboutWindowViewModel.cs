/*
 * Supplies the About window with the client and service version strings, and opens the license
 * text on request. The constructor reads both versions once: the client version from
 * VersionInformation, and the service version from the components reported by the resolved system
 * info model. EULALinkClick resolves the license path, checks for the file and launches it,
 * logging instead of throwing on failure.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.Common.Interfaces;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;

namespace PerfTune.ViewModels
{
    public class AboutWindowViewModel : ViewModelBase<AboutWindowViewModel>
    {
        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId = "System.Reflection.Assembly.LoadFile", Justification = "Assembly loading is required here")]
        public AboutWindowViewModel()
        {
            ClientVersion = VersionInformation.Version;
            ISystemInfoModel systemInfoModel = IoC.Resolve<ISystemInfoModel>();
            // FirstOrDefault yields null when no component has this Id, and then ServiceVersion
            // stays null.
            ComponentInfo serviceComponent = systemInfoModel.GetSystemComponents().FirstOrDefault(p => p.Id == "XtuServiceVersion");
            if (serviceComponent != null)
            {
                ServiceVersion = serviceComponent.Value;
            }
        }

        public string ClientVersion { get; private set; }

        public string ServiceVersion { get; private set; }

        public void EULALinkClick()
        {
            string eulaPath = SystemPaths.GetInitialSettingsPath("license.txt");
            Logging.LogInfo("Eula path is : " + eulaPath);
            //Remove softlink
            SecurityCheck sc = new SecurityCheck();
            // This runs before the existence check, so if it removes the file, the method logs an
            // error and returns without launching anything.
            sc.RemoveFileIfSymOrHardLink(eulaPath);

            // Make sure the eula exists
            if (!File.Exists(eulaPath))
            {
                Logging.LogError("No eula found at: " + eulaPath);
                return;
            }
            try
            {
                var ctx = IoC.Resolve<IProcessLaunchLibrary>();
                ctx.LaunchDeelevatedProcess(eulaPath);
            }
            catch (Exception e)
            {
                Logging.LogError(e + "Exception launching Eula");
            }
        }
    }
}
