/*
 * Keeps the local update manifest in the application data directory current by comparing it with a
 * copy fetched over HTTP. DownloadLatestUpdateFile builds a request URL with a random query value
 * and DownloadManifest copies the response into a memory stream. ProcessUpdateFile reads the
 * downloaded package Date and GetLocalUpdateTimestamp reads the local one; the download replaces
 * the file only when its date is later. Otherwise the file's last-write time is reset, and
 * DaysSinceLastUpdateCheck measures from that time. FileCheck runs before the local file is read,
 * and failures are logged rather than thrown.
 */
using System;

using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Text;
using System.Diagnostics;

using Microsoft.Win32;
using System.Security.Cryptography;

namespace Intel.Overclocking.SDK.UpdateStorage
{
    using BravaRex.Common;
    using BravaRex.XtuApplication;

    public sealed class UpdateStorageManager : IUpdateStorageManager
    {
        /// <summary>
        /// Singleton storage guarded by instanceLock; the constructor is also public, so instances
        /// can be created outside Instance.
        /// </summary>
        private static IUpdateStorageManager instance;
        private static object instanceLock = new object();

        #region Public Interface Properties

        /// <summary>
        /// Public access to this singleton IUpdateStorageManager class.
        /// </summary>
        public static IUpdateStorageManager Instance
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA5122:PInvokesShouldNotBeSafeCriticalFxCopRule", Justification = "Reviewed. Suppression is OK here.")]
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Reviewed. Suppression is OK here.")]
            [SecuritySafeCritical]
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new UpdateStorageManager();
                        instance.Initialize();
                    }
                    return instance;
                }
            }
        }
        #endregion

        private const string updateFilename = "Update.xml";

        private string updateFileLocationOverride = String.Empty;

        /// <summary>
        /// Chunk size for copying the HTTP response: 10 × 1024 = 10240 bytes per read.
        /// </summary>
        private const uint BufferSize = 10 * 1024;

        #region Initialization

        public UpdateStorageManager()
        {
        }

        public bool Initialize()
        {
            return true;
        }
        #endregion

        /// <summary>
        /// Performs basic security validation on the file including no symbolic link check.
        /// </summary>
        private bool FileCheck(string fullFilePath)
        {
            // The link-removal call runs first and existence then decides the result; any
            // exception is logged and reported as false.
            try
            {
                SecurityCheck sc = new SecurityCheck();

                sc.RemoveFileIfSymOrHardLink(fullFilePath);

                if (File.Exists(fullFilePath))
                    return true;
            }
            catch (Exception exc)
            {
                Log.LogError("Local Update.xml file check error: " + exc.ToString());
            }
            return false;
        }

        public int DaysSinceLastUpdateCheck()
        {
            int result = 9999; // no recent update file is present
            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);
            if (FileCheck(LocalUpdatePath))
            {
                DateTime fileTimestamp = File.GetLastWriteTime(LocalUpdatePath);
                
                // Convert.ToInt32 rounds to the nearest integer with ties to even, so 1.4 days
                // gives 1, 1.6 gives 2 and 2.5 gives 2. Math.Abs makes a future write time a
                // positive count. A successful download rewrites or touches the file, so this
                // counts days since then.
                result = Math.Abs(Convert.ToInt32((DateTime.Now - fileTimestamp).TotalDays));
            }
            return result;
        }
        /// <summary>
        /// Generates a cryptographically secure random number in the given range.
        /// </summary>
        /// <param name="lower">Low Boundary of the range.</param>
        /// <param name="upper">Upper boundary of the range.</param>
        /// <returns>Random number in the range [min,max]</returns>
        private int SecureRandomNumberGenerator(int lower, int upper)
        {
            // Four random bytes are read as an int, made non-negative and reduced modulo the range
            // width, then offset by lower. For 0 and 55555 the width is 55556, so a draw of 123456
            // gives 123456 % 55556 = 12344.
            byte[] randomNumber = new byte[4];

            using (RNGCryptoServiceProvider generator = new RNGCryptoServiceProvider())
            {
                generator.GetBytes(randomNumber);
            }
            int asciiValueOfRandomCharacter = Math.Abs(BitConverter.ToInt32(randomNumber, 0));
            return Convert.ToInt32(asciiValueOfRandomCharacter % (upper - lower + 1) + lower);
        }

        /// <summary>
        /// Returns the SoftwareUpdateUrl value from a read-only key under HKEY_CURRENT_USER, or an
        /// empty string when the key or value is absent; a non-string value makes the cast throw,
        /// which is logged and also gives an empty string.
        /// </summary>
        private string GetOverrideUrl()
        {
            try
            {
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Intel\XTU", false);
                if (registryKey == null)
                {
                    return string.Empty;
                }
                object value = registryKey.GetValue("SoftwareUpdateUrl");
                if (value == null)
                {
                    return string.Empty;
                }
                return (string)value;
            }
            catch (Exception ex)
            {
                Log.LogError("Exception occurred reading registry key: " + ex.ToString());
            }
            return string.Empty;
        }

        private DateTime GetLocalUpdateTimestamp()
        {
            // This stays MinValue when the file is missing or unreadable, so any downloaded date
            // later than MinValue counts as newer and gets written.
            DateTime result = new DateTime();
            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);

            FileCheck(LocalUpdatePath);
            try
            {
                if (File.Exists(LocalUpdatePath))
                {
                    Log.LogInformation("UpdateStorageManager: local update.xml file located.");

                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        
                        doc.PreserveWhitespace = true;

                        doc.Load(LocalUpdatePath);

                        using (var nodeReader = new XmlNodeReader(doc))
                        {
                            // skip whitespaces, XmlDeclaration, and etc.
                            nodeReader.MoveToContent();

                            // get the document element  
                            var el = System.Xml.Linq.XDocument.Load(nodeReader);

                            // The rooted XPath only counts a document element named
                            // UpgradePackage, unlike ProcessUpdateFile, which accepts one at any
                            // depth.
                            var UpgradePackages = el.XPathSelectElements("/UpgradePackage");

                            // *** There should really only be one UpgradePackage tag ***
                            var package = UpgradePackages.First();
                            result = DateTime.Parse(package.Attribute("Date").Value, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.LogError("Exception occurred getting timestamp of local manifest file: " + exc.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogError("Exception occurred: " + exc.ToString());
            }

            return result;

        }

        /// <summary>
        /// Parses the downloaded manifest document, and returns the timestamp from the document.
        /// </summary>
        /// <param name="manifestDocument">Downloaded manifest document</param>
        /// <returns>Timestamp from the downloaded manifest, or a default timestamp if none were found in the downloaded document.</returns>
        public DateTime ProcessUpdateFile(MemoryStream manifestDocument)
        {
            string productName;
            DateTime downloadedTimestamp = new DateTime();
            Version version;
            string platform;


            try
            {
                // The download left the position at the end of the stream; the second Seek runs
                // before the reader has consumed anything, so loading starts at the first byte.
                manifestDocument.Seek(0, SeekOrigin.Begin);

                var sr = new StreamReader(manifestDocument);

                manifestDocument.Seek(0, SeekOrigin.Begin);
                XDocument doc = XDocument.Load(sr);
                // Exactly one UpgradePackage at any depth is required; otherwise MinValue comes
                // back, which never compares as newer in DownloadLatestUpdateFile.
                if (doc.Descendants("UpgradePackage").Count() != 1)
                {
                    Log.LogError("Downloaded update.xml does not have a single valid UpgradePackage section.");
                    return downloadedTimestamp;
                }

                foreach (XElement el in doc.Descendants("UpgradePackage"))
                {
                    try
                    {
                        // The attributes are read in order and the first missing or malformed one
                        // throws: a missing ProductName leaves the timestamp at MinValue, while a
                        // bad Version or Platform comes after Date and keeps the parsed timestamp.
                        productName = el.Attribute("ProductName").Value;
                        downloadedTimestamp = DateTime.Parse(el.Attribute("Date").Value, System.Globalization.CultureInfo.InvariantCulture);
                        version = new Version(el.Attribute("Version").Value);
                        platform = el.Attribute("Platform").Value;
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation("Failed to parse upgrade package - " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception caught while processing manifest document - " + e.Message);
            }
            return downloadedTimestamp;
        }

        /// <summary>
        /// Copies the whole body into outputStream in BufferSize chunks and returns true when the
        /// stream ends; any exception, including a request timeout while getting the response, is
        /// traced and returns false, possibly after part of the body was written.
        /// </summary>
        private bool DownloadManifest(string downloadUri, MemoryStream outputStream)
        {
            int bytesRead = 0;

            try
            {
                WebRequest request = WebRequest.Create(downloadUri);
                request.Timeout = 5 * 1000; // 5 second timeout

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        long contentLength = response.ContentLength;

                        byte[] readBuffer = new byte[BufferSize];

                        while ((bytesRead = responseStream.Read(readBuffer, 0, readBuffer.Length)) > 0)
                        {
                            outputStream.Write(readBuffer, 0, bytesRead);
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception caught during manifest download - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// The version of the local update file's package. The file holds one package, as
        /// ProcessUpdateFile requires, so the platform selects nothing more.
        /// </summary>
        public bool GetUpdateManifest(uint platformId, out Intel.Overclocking.SDK.UpdateProcessing.UpdateManifest manifest)
        {
            // Single throws when the file holds no UpgradePackage or several, and a missing or
            // malformed Version attribute throws too; either case is logged and leaves manifest
            // null, so the method returns false.
            manifest = null;
            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);
            try
            {
                if (FileCheck(LocalUpdatePath))
                {
                    XElement package = XDocument.Load(LocalUpdatePath).Descendants("UpgradePackage").Single();
                    manifest = new Intel.Overclocking.SDK.UpdateProcessing.UpdateManifest { Version = new Version(package.Attribute("Version").Value) };
                }
            }
            catch (Exception exc)
            {
                Log.LogError("Exception occurred reading the local update file's version: " + exc.ToString());
            }

            return manifest != null;
        }

        /// <summary>
        /// Downloads the latest manifest from the internet if it is available.
        /// </summary>
        public bool DownloadLatestUpdateFile()
        {
            // A random value from 0 to 55555 goes into the query string, so consecutive requests
            // use different URLs.
            int cache_val = SecureRandomNumberGenerator(0, 55555);
            string downloadUri = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    @"https://downloadmirror.example/29184/Update.xml?cache={0}",
                    cache_val);
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    bool didDownload = this.DownloadManifest(downloadUri, memoryStream);
                    if (!didDownload)
                    {
                        Log.LogInformation("Could not download update file from Intel download center");
                    }
                    else
                    {
                        /* successfully downloaded the manifest. Process it to see if it is newer than what is on disk */

                        var downloadedTimestamp = this.ProcessUpdateFile(memoryStream);

                        Log.LogInformation("Downloaded update.xml file with timestamp: " + downloadedTimestamp.ToString());

                        // The comparison is strict: an equal date counts as not newer and only
                        // refreshes the write time, and a MinValue download date never replaces
                        // the file.
                        var localTimestamp = this.GetLocalUpdateTimestamp();
                        if (downloadedTimestamp > localTimestamp)
                        {
                            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);
                            // File.Create creates or truncates the file before copying, and the
                            // stream is rewound because ProcessUpdateFile's reader moved its
                            // position.
                            using (FileStream writeStream = File.Create(LocalUpdatePath))
                            {
                                File.SetAccessControl(LocalUpdatePath, new FileSecurity(LocalUpdatePath, System.Security.AccessControl.AccessControlSections.Audit));

                                // now write the memory stream to a file:
                                memoryStream.Seek(0, SeekOrigin.Begin);
                                memoryStream.WriteTo(writeStream);
                                memoryStream.Close();
                                memoryStream.Dispose();
                            }

                        }
                        else
                        {

                            // set the modified time so we can keep track of update polling:
                            string LocalUpdatePath = Path.Combine(FileSystemCommon.XtuDataDirectory, updateFilename);
                            // Only an existing file that passes FileCheck is touched; a failed
                            // download skips this branch, so the day count keeps growing until a
                            // download succeeds.
                            if (FileCheck(LocalUpdatePath))
                            {
                                File.SetLastWriteTime(LocalUpdatePath, DateTime.Now);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.LogInformation("Error downloading latest manifest file: " + exc.ToString());
            }

            // Returns true on every path, so the outcome shows only in the log.
            return true;

        }

    }
}
