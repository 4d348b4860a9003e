/*
 * Opens one of two fixed web pages in the default browser by link id, and reports whether a
 * network is available. ShowLink maps a known id to its URI and hands it to the process launcher.
 * The launcher is either resolved from the IoC container or injected through the second
 * constructor. Unknown ids do nothing, and launch errors are logged with the id rather than
 * thrown.
 */
namespace PerfTune
{
    using System;
    using System.Net.NetworkInformation;

    using PerfTune.Interfaces;
    using PerfTune.Managers;

    public class LinkManager : ILinkManager
    {
        public const string Overclocking = "Overclocking";
        public const string XTU = "XTU";

        private readonly BravaRex.Common.Interfaces.IProcessLaunchLibrary processLauncher;

        /// <summary>
        /// Constructor
        /// </summary>
        public LinkManager()
        {
            this.processLauncher = BravaRex.Common.IoC.Resolve<BravaRex.Common.Interfaces.IProcessLaunchLibrary>();
        }

        /// <summary>
        /// Lets a caller supply the launcher instead of resolving it from the container.
        /// </summary>
        public LinkManager(BravaRex.Common.Interfaces.IProcessLaunchLibrary processLibrary)
        {
            this.processLauncher = processLibrary;
        }

        /// <summary>
        /// Determines if we have an internet connection
        /// </summary>
        /// <returns></returns>
        public bool CheckInternetConnection()
        {
            // Reflects only whether some network interface is up; no remote host is contacted.
            bool internetAccess = NetworkInterface.GetIsNetworkAvailable();

            if (internetAccess)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Open the currently specified Uri in the default browser 
        /// </summary>
        public void ShowLink(string linkId)
        {
            try
            {
                Uri fileToOpen = null;

                // String equality here is ordinal and case-sensitive, so only the exact constant
                // values match.
                if (linkId == LinkManager.Overclocking)
                {
                    fileToOpen = new Uri("https://www.vendor.example/gaming/overclocking-processors.html");
                }
                else if (linkId == LinkManager.XTU)
                {
                    fileToOpen = new Uri("https://www.vendor.example/download/tuning-utility.html");
                }

                if (fileToOpen != null)
                {
                    this.processLauncher.LaunchUriProcess(fileToOpen);
                }
            }
            catch (Exception ex)
            {
                BravaRex.Common.Log.LogError(ex?.ToString() + "Could not open link " + linkId);
            }
        }
    }
}
