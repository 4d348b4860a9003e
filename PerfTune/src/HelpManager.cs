/*
 * Opens the compiled HTML help file in a separate viewer process, jumping to a page chosen by
 * topic id. ShowHelp first loads, once per instance, a topic-to-page map from an XML resource
 * embedded in the assembly. It then builds an ms-its URL from the help file path and the mapped
 * page, and passes it to hh.exe through the process launcher resolved from the IoC container.
 * Unknown topic ids open the help file with no page. Errors while parsing the map or launching the
 * viewer are logged, not thrown.
 */
namespace PerfTune
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;

    using BravaRex.Common;
    using BravaRex.Common.Interfaces;

    using PerfTune.Managers;

    using PerfTuneCommon;

    /// <summary>
    /// Manages XTU help
    /// </summary>
    public class HelpManager : IHelpManager
    {
        /// <summary>
        /// Null until the first ShowHelp call. Once created it is never rebuilt, even if loading
        /// stopped part-way.
        /// </summary>
        private Dictionary<string, string> topicMapping = null;

        /// <summary>
        /// Get the path of the help file
        /// </summary>
        /// <returns></returns>
        public static string GetHelpPath()
        {
            // Same path that ShowHelp builds internally.
            return SystemPaths.GetInitialSettingsPath(@"XTU_help.chm");
        }

        /// <summary>
        /// Open help file in new window and take user to topic
        /// </summary>
        /// <param name="topicId"></param>
        public void ShowHelp(string topicId)
        {
            // Lock to make sure help file is not opened multiple times
            lock (this)
            {
                // Called inside the lock, so concurrent first calls cannot both build the map.
                LoadHelpMapping();

                try
                {
                    // Obtain Help File Path
                    string helpPath = SystemPaths.GetInitialSettingsPath(@"XTU_help.chm");

                    string pageName = string.Empty;

                    // Lookup is case-sensitive under the default string comparer. A null topicId
                    // throws here and is caught and logged below.
                    if (this.topicMapping.ContainsKey(topicId))
                    {
                        pageName = this.topicMapping[topicId];
                    }

                    // Open the help file
                    string programPath;
                    if (pageName != string.Empty)
                    {
                        // Example: help path P and page intro.htm give ms-its:P::/intro.htm, which
                        // the viewer opens at that page.
                        programPath = "ms-its:" + helpPath + "::/" + pageName;
                    }
                    else
                    {
                        programPath = @"ms-its:" + helpPath;
                    }

                    IProcessLaunchLibrary process = IoC.Resolve<IProcessLaunchLibrary>();
                    // Started through the shared launcher's de-elevated launch rather than
                    // directly.
                    process.LaunchDeelevatedProcess(@"hh.exe", programPath);
                }
                catch (Exception ex)
                {
                    Logging.LogError(ex?.ToString() + "Exception occurred attempting to show help");
                }
            }
        }

        private void LoadHelpMapping()
        {
            if (this.topicMapping != null)
            {
                // Already loaded
                return;
            }

            // Assigned before parsing, so a failed load leaves an empty or partial map that later
            // calls reuse instead of retrying.
            this.topicMapping = new Dictionary<string, string>();

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PerfTune.Initialization.HelpMap.xml"))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    try
                    {
                        XDocument xmlDocument = XDocument.Load(reader);
                        if (xmlDocument == null)
                        {
                            return;
                        }

                        // Descendants matches Topic elements at any depth, not only direct
                        // children of the root.
                        var topics = from c in xmlDocument.Descendants("Topic")
                                     select c;

                        foreach (var topic in topics)
                        {
                            var topicId = (string)topic.Attribute("Id");
                            var pageName = (string)topic.Attribute("Page");

                            // Add throws on a repeated or missing Id. The catch logs it and stops
                            // loading, keeping the entries added so far.
                            this.topicMapping.Add(topicId, pageName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogError(ex?.ToString() + "Exception loading help");
                    }
                }
            }
        }
    }
}
