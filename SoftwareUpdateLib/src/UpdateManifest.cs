/*
 * Parses an XML manifest stream into UpdateManifest objects, one for each UpgradePackage element
 * anywhere in the document. Only ProcessManifestFile creates instances, because the constructor is
 * private, and it fills them through the private setters. A package with a missing or malformed
 * attribute or element is traced and skipped. A failure loading the document clears the whole
 * result, so callers get either the packages that parsed or an empty list, never an exception.
 */
namespace SoftwareUpdateLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Class that encapsulates the manifest of available updates.
    /// </summary>
    internal class UpdateManifest
    {
        private UpdateManifest()
        {
        }

        /// <summary>
        /// Gets the name of the product associated with the update.
        /// </summary>
        public string ProductName { get; private set; }

        /// <summary>
        /// Gets the date that the update was released.
        /// </summary>
        public DateTime PublishDate { get; private set; }

        /// <summary>
        /// Gets the version number of the update.
        /// </summary>
        public Version UpdateVersion { get; private set; }

        /// <summary>
        /// Gets or sets the platform architecture of install package.
        /// </summary>
        public string PlatformType { get; set; }

        /// <summary>
        /// Gets or sets the install parameters for a given update.
        /// </summary>
        public string InstallParameters { get; set; }

        /// <summary>
        /// Gets the locations where the update is available, per-language.
        /// </summary>
        public IDictionary<string, Uri> DownloadLocations { get; private set; }

        /// <summary>
        /// Processes an update manifest document.
        /// </summary>
        /// <param name="manifestDocument">A stream that exposes the manifest document.</param>
        /// <returns>
        /// A enumeration of available updates.
        /// </returns>
        public static IEnumerable<UpdateManifest> ProcessManifestFile(Stream manifestDocument)
        {
            // Parsed packages accumulate here; after a fatal error the list is cleared rather than
            // returned partly filled.
            List<UpdateManifest> enumeration = new List<UpdateManifest>();
            try
            {
                // Disposing the StreamReader also closes the caller's stream.
                using (StreamReader sr = new StreamReader(manifestDocument))
                {
                    // DTDs are ignored and no resolver is set, so the parser fetches no external
                    // entities or documents.
                    XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    XDocument docRoot = XDocument.Load(XmlReader.Create(sr, readerSettings));
                    // Descendants matches UpgradePackage elements at any depth, not only under the
                    // root.
                    foreach (var pkg in docRoot.Descendants("UpgradePackage"))
                    {
                        try
                        {
                            UpdateManifest um = new UpdateManifest()
                            {
                                ProductName = pkg.Attribute("ProductName").Value,
                                PublishDate = DateTime.Parse(pkg.Attribute("Date").Value, CultureInfo.InvariantCulture),
                                UpdateVersion = new Version(pkg.Attribute("Version").Value),
                                PlatformType = pkg.Attribute("Platform").Value,
                            };

                            // InstallURL is required, and every element nested under it at any
                            // depth must carry a Language attribute and an absolute URI as its
                            // text.
                            Dictionary<string, Uri> locations = new Dictionary<string, Uri>();
                            var installUrls = pkg.Element("InstallURL");
                            foreach (var install in installUrls.Descendants())
                            {
                                var lang = install.Attribute("Language").Value;
                                var href = new Uri(install.Value);

                                // Dictionary.Add throws on a repeated language, which drops the
                                // whole package.
                                locations.Add(lang, href);
                            }

                            um.DownloadLocations = locations;

                            var installParams = pkg.Element("InstallParameters");
                            // The InstallParameters element is required; Value joins all of its
                            // text content.
                            um.InstallParameters = installParams.Value;

                            enumeration.Add(um);
                        }
                        catch (Exception eParse)
                        {
                            // This upgrade package failed processing
                            Trace.TraceInformation("Failed to parse upgrade package - {0}", eParse);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This exception is fatal to processing the configuration file
                Trace.TraceError("Exception caught while processing manifest document - {0}", e);
                // Clears any packages already parsed, so a document that fails partway yields
                // nothing.
                enumeration.Clear();
            }

            return enumeration;
        }
    }
}
