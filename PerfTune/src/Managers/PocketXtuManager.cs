using System;
using System.Collections.Generic;
using System.Windows;
using Intel.AppFramework.WhiteCreek;
using BravaRex.Common;
using PerfTune.Managers.Interfaces;
using System.Globalization;
using System.IO;
using System.Reflection;
using Intel.AppFramework;
using Intel.AppFramework.Interconnects;
using PerfTune.Interfaces;
using System.Linq;
using System.Threading;


namespace PerfTune.Managers
{
    /// <summary>
    /// This class hosts the web panel server, handles pairing, pushes monitor and tuning updates,
    /// and swaps bundled content for local override files.
    /// </summary>
    public class PocketXtuManager : IPocketXtuManager
    {

        #region Declarations

        /// <summary>
        /// A resource key is this prefix plus the file name, for example
        /// "PerfTune.PocketXtuContent.pocketxtu.html".
        /// </summary>
        private const string ResourceBasePath = "PerfTune.PocketXtuContent.";
        /// <summary>
        /// This is a relative path, so it resolves against the process working directory.
        /// </summary>
        private const string PocketXtuOverrideDir = "PocketXtuContent";
        private const string PocketXtuOverrideFile = "pocketxtu.html";
        private const string PocketXtuServiceType = "PocketXtu";
        private const string RequestInitInvokeId = "requestInitialization";
        private const string TuneControlInvokeId = "tuneControl";

        // Default PocketXtu config file
        private static readonly string ConfigFilePath = Path.Combine(FileSystemCommon.XtuDataDirectory, "pocketxtu.cfg");

        private readonly IRegistryAbstraction registryAbstraction;
        private readonly IFrameworkServer frameworkServer;
        private readonly IAggregatingInterconnect interconnect;
        private readonly IPocketXtuMonitoringManager monitoringManager;
        private readonly IPocketXtuTuningManager tuningManager;

        //This stores the client that is currently being connected to
        private IConnectingClient connectingClient;

        /// <summary>
        /// These are always published from resources at startup. An override file with the same
        /// name replaces one later.
        /// </summary>
        private readonly string[] requiredContent = new string[]
        {
            "Metal_XTU_logo.png",
            "portrait_metal_bg_800x480.png",
            "jquery-1.7.2.min.js"
        };

        //This stores the decision about the PocketXtu support on the platform
        private Boolean enablePocketXtu = false;

        //This stores timestamps and file names of content overrides under consideration
        //This is used to verify that the file content has changed since the last
        //processing of the file.
        private readonly Dictionary<String, DateTime> contentOverrides = new Dictionary<string, DateTime>();

        //This protects multi-threaded access to the pairing process   
        private readonly Object pairingSynchLock = new object();

        #endregion

        //
        // Constructor
        //
        public PocketXtuManager(IPocketXtuTuningManager tuningManager, IPocketXtuMonitoringManager monitoringManager, IRegistryAbstraction registryAbstraction)
        {
            Contract.Assert(monitoringManager != null, "monitoringManager must not be null");
            Contract.Assert(registryAbstraction != null, "registryAbstraction must not be null");
            Contract.Assert(tuningManager != null, "tuningManager must not be null");

            this.registryAbstraction = registryAbstraction;

            // When support is disabled, the constructor returns before anything is hooked up,
            // leaving the server and interconnect null and PocketXtuSupported false.
            try
            {
                //Stop if PocketXtu is administratively disabled
                if (registryAbstraction.DisablePocketXtuSupport)
                {
                    Log.LogInformation("PocketXtuManager - PocketXtu has been administratively disabled");
                    return;
                }

                //Watch for application shutdown situations
                Application.Current.Exit += OnApplicationExit;

                Log.LogInformation("PocketXtuManager - Initializing PocketXtu");

                //Listen for data update events
                this.monitoringManager = monitoringManager;
                this.monitoringManager.MonitorUpdate += OnMonitoringUpdate;

                //Listen for tuning events
                this.tuningManager = tuningManager;
                this.tuningManager.TuningControlsUpdated += OnTuningControlsUpdated;

                //Create the server component that manages the socket
                frameworkServer = new global::Intel.AppFramework.WhiteCreek.WcFrameworkServer(PocketXtuServiceType, ConfigFilePath);
                frameworkServer.ClientConnecting += OnClientConnecting;

                //Create the aggregating interconnect layer
                interconnect = new AggregatingInterconnect(frameworkServer);

                //Initialize the required content files, by hard-coded list
                SetContentFromResources(ResourceBasePath + PocketXtuOverrideFile);
                // Bundled content is loaded before ReadContentOverrides, so override files win
                // over the defaults.
                foreach(String fileName in requiredContent)
                {
                    AddRequiredFileFromResources(fileName, ResourceBasePath + fileName);
                }

                //Read in initial data overrides, if available
                ReadContentOverrides();

                //Register for events
                interconnect.ClientsPresent += OnClientsPresent;
                // Events are hooked only after the content is in place, so the first client sees
                // complete content.
                interconnect.ClientsDropped += OnClientsDropped;
                interconnect.ReceivedInvoke += OnReceivedInvokeRequest;
                
                //Enable the server listener
                if (registryAbstraction.EnablePocketXtu)
                {
                    // When the registry leaves this off, the server is built but not listening;
                    // setting EnablePocketXtu can start it later.
                    enablePocketXtu = true;
                    Log.LogInformation("PocketXtuManager - Starting PocketXTU framework server");
                    frameworkServer.StartListening();
                }

                //Begin monitoring content overrides, if specified in the registry
                if (registryAbstraction.MonitorForPocketXtuOverrideChanges)
                {
                    // The monitoring loop never returns, so it holds one thread pool thread for
                    // the life of the process.
                    ThreadPool.QueueUserWorkItem(ctx =>
                    {
                        MonitorContentOverrideProc();
                    });
                }

                //Declare that PocketXtu is supported
                PocketXtuSupported = true;
            }
            catch (Exception e)
            {
                // Assigning readonly fields is allowed here because this is still the constructor.
                // Nulling them marks a failed setup for the exit handler.
                Log.LogError(e, "PocketXtuManager - Exception caught during creation");
                monitoringManager.MonitorUpdate -= OnMonitoringUpdate;
                tuningManager.TuningControlsUpdated -= OnTuningControlsUpdated;
                this.monitoringManager = null;
                frameworkServer = null;
                interconnect = null;

                // PocketXtuSupported is set true only as the last step of the try, so any
                // exception above leaves it false.
                PocketXtuSupported = false;
            }
            
        }

        public bool PocketXtuSupported { get; private set; }

        /// <summary>
        /// The empty delegates let these events be raised without a null check.
        /// </summary>
        public event Action<string> ClientPairing = delegate { };
        public event Action PairingCompleted = delegate { };

        /// <summary>
        /// Only a real transition starts or stops the server. Setting the current value again just
        /// rewrites the registry.
        /// </summary>
        public bool EnablePocketXtu
        {
            get
            {
                return enablePocketXtu;
            }
            set
            {
                //Stop listening
                if(value == false && enablePocketXtu == true)
                {
                    // Turning off stops new connections first, then drops the clients that are
                    // already connected.
                    frameworkServer.StopListening();
                    interconnect.DisconnectAllClients();
                }

                //Start listening
                if(value == true && enablePocketXtu == false)
                {
                    frameworkServer.StartListening();
                }

                enablePocketXtu = value;
                registryAbstraction.EnablePocketXtu = value;
            }
        }

        /// <summary>
        /// This returns at once; the cancel runs on a pool thread under the pairing lock, and does
        /// nothing when no client is connecting.
        /// </summary>
        public void CancelConnection()
        {
            Log.LogInformation("PocketXtuManager->CancelConnection");

            //Call client canceling process
            ThreadPool.QueueUserWorkItem(obj =>
            {
                lock (pairingSynchLock)
                {
                    if(connectingClient != null)
                    {
                        connectingClient.CancelConnection();
                    }
                }
            });
        }

        //
        // Notify the pocket client of updated condition
        //
        private void OnTuningControlsUpdated(IEnumerable<PocketTuningControl> tuningControls)
        {
            //Build the payload to pass the update
            String jsonPayload = String.Empty;
            // Each entry is prepended, so the output is in reverse enumeration order. For controls
            // A then B the result is "'B':{...},'A':{...},".
            foreach(PocketTuningControl tuningControl in tuningControls)
            {
                jsonPayload = string.Format(CultureInfo.InvariantCulture, "'{6}':{0}'id':'{1}','name':'{2}','value':'{3}'{4},{5}", '{', tuningControl.ControlId, tuningControl.Name, tuningControl.Value, '}', jsonPayload, tuningControl.ControlId);
            }

            // TrimEnd drops the trailing comma. With no controls the call is
            // "tuningControlUpdate({});". The payload is a single-quoted object literal run as
            // script by the client.
            String invokePayload = string.Format(CultureInfo.InvariantCulture, "tuningControlUpdate({1}{0}{2});", jsonPayload.TrimEnd(','), '{', '}');
            interconnect.BroadcastInvoke(invokePayload);
        }

        //
        // Broadcast new monitoring values to the pocket client
        //
        private void OnMonitoringUpdate(IEnumerable<MonitorData> monitorData)
        {
            //Build the data payload invoke
            String jsonPayload = string.Empty;
            foreach(MonitorData item in monitorData)
            {
                // Prepending reverses the order. Readings cpu=1.5 then temp=40 become
                // "updateMonitorValues({'temp':40,'cpu':1.5});".
                jsonPayload = string.Format(CultureInfo.InvariantCulture, "'{0}':{1},{2}", item.MonitorId, item.Value, jsonPayload);
            }

            String invokePayload = string.Format(CultureInfo.InvariantCulture, "updateMonitorValues({0}{1}{2});", '{', jsonPayload.TrimEnd(','), '}');
            interconnect.BroadcastInvoke(invokePayload);
        }

        //
        // Handle application exit event
        //
        private void OnApplicationExit(object sender, ExitEventArgs args)
        {
            Log.LogInformation("PocketXtuManager->OnApplicationExit");

            // These fields can be null after a failed or disabled construction. A stop error is
            // logged and swallowed so shutdown still proceeds.
            if (frameworkServer != null)
            {
                try
                {
                    frameworkServer.StopListening();
                }
                catch (Exception e)
                {
                    Log.LogError("Exception caught during application shutdown notification");
                    Log.LogError(e);
                    //swallow this exception so we can shutdown
                }
            }

            if (interconnect != null)
            {
                interconnect.DisconnectAllClients();
            }

        }

        //
        // Initiate a describe, authenticate, and associate procedure
        //
        private void OnClientConnecting(IConnectingClient connectingClient)
        {
            Log.LogInformation("PocketXtuManager->OnClientConnecting - Key: {0}", connectingClient.AuthenticationKey);

            //Watch the connection lifetime
            lock (pairingSynchLock)
            {
                connectingClient.Completed += OnClientCompletedConnecting;
                this.connectingClient = connectingClient;
            }

            //Handle UI notification
            ClientPairing(connectingClient.AuthenticationKey);
        }

        //
        // Client completed the connecting handshake
        //
        void OnClientCompletedConnecting(IConnectingClient connectingClient)
        {
            Log.LogInformation("PocketXtuManager->OnClientCompletedConnecting - Key: {0}", connectingClient.AuthenticationKey);

            bool expectedKeyMatch = false;

            lock (pairingSynchLock)
            {
                // Only the client currently stored raises PairingCompleted; completions from
                // replaced clients are ignored. Clearing the field keeps a later CancelConnection
                // from touching a paired client.
                if (this.connectingClient == connectingClient)
                {
                    expectedKeyMatch = true;
                    this.connectingClient = null;
                }
            }

            //Notify the UI of the completed event
            if (expectedKeyMatch)
            {
                PairingCompleted();
            }
        }

        //
        // Set the public content from a resource item
        //
        private void SetContentFromResources(string resourceKey)
        {
            Stream resourceStream = null;
            
            try
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                resourceStream = thisAssembly.GetManifestResourceStream(resourceKey);
                using (StreamReader reader = new StreamReader(resourceStream))
                {
                    // Once built, the reader owns and disposes the stream. The finally disposes it
                    // only if the reader's construction threw.
                    resourceStream = null; //disown resource stream, the StreamReader is holding it
                    interconnect.InterfaceContent = reader.ReadToEnd();
                }
            }
            finally
            {
                if(resourceStream != null)
                {
                    resourceStream.Dispose();
                }
            }
            
        }

        //
        // Add a public file using content from a resource item
        //
        private void AddRequiredFileFromResources(string fileName, string resourceKey)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            using (Stream stream = thisAssembly.GetManifestResourceStream(resourceKey))
            {
                // The buffer is sized from the resource length. Read may return fewer bytes than
                // asked, so the loop runs until the buffer is full or the stream ends.
                byte[] payload = new byte[stream.Length];

                int offset = 0;
                int bytesRead = 0;
                while ((bytesRead = stream.Read(payload, offset, payload.Length - offset)) > 0)
                {
                    offset += bytesRead;
                }

                interconnect.AddRequiredFile(fileName, payload);
            }
        }

        //
        // Invoke request handler
        //
        private void OnReceivedInvokeRequest(IClient client, IEnumerable<String> parameters)
        {
            Contract.Assert(parameters != null, "Invoke parameters must not be null");
            Log.LogInformation("PocketXtuManager->OnReceivedInvokeRequest - {0} parameter(s)", parameters.Count());

            // The first parameter selects the action. Unknown ids and empty parameter lists are
            // ignored without a reply.
            if (parameters.Count() > 0)
            {
                switch (parameters.ElementAt(0))
                {
                    case RequestInitInvokeId:
                        HandleInitializationRequest(client);
                        break;

                    case TuneControlInvokeId:
                        HandleTuneRequest(parameters);
                        break;
                }
            }
        }

        //
        // Handle event indicating monitoring should be engaged
        //
        void OnClientsPresent()
        {
            Log.LogInformation("PocketXtuManager->OnClientsPresent");
            // Monitoring runs only while at least one client is connected.
            monitoringManager.StartMonitoring();
        }

        //
        // Handle event indicating monitoring should be disengaged
        //
        void OnClientsDropped()
        {
            Log.LogInformation("PocketXtuManager->OnClientsDropped");
            monitoringManager.StopMonitoring();
        }

        //
        // Handle a client request to tune hardware
        //
        private void HandleTuneRequest(IEnumerable<String> parameters)
        {
            // Expected shape: the invoke id, a control id, and an integer such as "12" in
            // invariant format.
            if (parameters.Count() != 3)
            {
                Log.LogError("PocketXtuManager - Control tune request failed - Not the expected number of parameters");
                return;
            }

            try
            {
                String tunerId = parameters.ElementAt(1);
                int requestValue = Int32.Parse(parameters.ElementAt(2), CultureInfo.InvariantCulture);
                tuningManager.TuneControl(tunerId, requestValue);
            }
            catch(Exception e)
            {
                // Bad numbers and errors from TuneControl are logged and dropped, and the client
                // gets no reply.
                Log.LogError(e, "Failed to parse tune request parameters");
            }
        }

        //
        // Handle an initialization request from a client
        //    Responds with tuning control data in JSON sent as an invoke request
        //
        private void HandleInitializationRequest(IClient client)
        {
            // The reply goes only to the requesting client, unlike the update broadcasts, and uses
            // the same reversed, single-quoted format.
            IEnumerable<PocketTuningControl> tuningControls = tuningManager.GetPocketTuningControls();
            
            String jsonPayload = string.Empty;
            foreach(PocketTuningControl control in tuningControls)
            {
                jsonPayload = string.Format(CultureInfo.InvariantCulture, "'{6}':{0}'id':'{1}','name':'{2}','value':'{3}'{4},{5}", '{', control.ControlId, control.Name, control.Value, '}', jsonPayload, control.ControlId);
            }

            String invokePayload = string.Format(CultureInfo.InvariantCulture, "initializeTuningControls({1}{0}{2});", jsonPayload.TrimEnd(','), '{', '}');
            client.InvokeScript(invokePayload);
        }

        //
        // Thread proc responsible for checking for content override updates
        //
        private void MonitorContentOverrideProc()
        {
            //Just spin forever, checking for content overrides
            Log.LogInformation("PocketXtuManager->MonitorContentOverrideProc - Thread running");
            for(;;)
            {
                // The override folder is polled once a second, so changes show up within about a
                // second.
                Thread.Sleep(TimeSpan.FromSeconds(1));
                ReadContentOverrides();
            }
        }

        //
        // Adds content overrides to the public provider as needed
        //    - Detects updates and refreshes published content according to timestamps
        //    - Detects deletions and refreshes publishined content accordingly
        //    - Detects new additions and publishes them accordingly
        //
        private void ReadContentOverrides()
        {
            try
            {
                //If the overrides folder does not exist, exit early
                if(!Directory.Exists(PocketXtuOverrideDir))
                {
                    Log.LogInformation("PocketXtuManager->ReadContentOverrides - PocketXTU content override directory not found");
                    return;
                }

                bool modificationDetected = false;

                //Get a directory listing
                String[] directoryContents = Directory.GetFiles(PocketXtuOverrideDir);
                IEnumerable<String> directoryListing = directoryContents.Select(v => Path.GetFileName(v));
                // Until pocketxtu.html is present, no additions, removals or changes are
                // processed, even for files tracked before.
                if(!directoryListing.Contains(PocketXtuOverrideFile))
                {
                    //We don't have all the resources we need, don't bother with the work below
                    return;
                }

                //Detect newly added files since last reading
                List<String> addedList = new List<String>();
                // New files are published immediately, while their timestamps are recorded only
                // after both scans.
                foreach (String addedFileName in directoryListing.Where(name => contentOverrides.ContainsKey(name) == false))
                {
                    Log.LogInformation("PocketXtuManager->ReadContentOverrides - Adding new content override - {0}", addedFileName);
                    if (addedFileName != PocketXtuOverrideFile)
                    {
                        interconnect.AddRequiredFile(addedFileName, File.ReadAllBytes(Path.Combine(PocketXtuOverrideDir, addedFileName)));
                    }
                    else
                    {
                        interconnect.InterfaceContent = File.ReadAllText(Path.Combine(PocketXtuOverrideDir, addedFileName));
                    }

                    addedList.Add(addedFileName);

                    modificationDetected = true;
                }

                //Detect removed files since last reading
                List<String> removedList = new List<String>();
                foreach (KeyValuePair<String, DateTime> removedFileName in contentOverrides.Where(kvp => directoryListing.Contains(kvp.Key) == false))
                {
                    Log.LogInformation("PocketXtuManager->ReadContentOverrides - Removing content override - {0}", removedFileName.Key);
                    if (requiredContent.Contains(removedFileName.Key))
                    {
                        AddRequiredFileFromResources(removedFileName.Key, ResourceBasePath + removedFileName.Key);
                    }
                    else
                    {
                        interconnect.RemoveRequiredFile(removedFileName.Key);
                    }
                    removedList.Add(removedFileName.Key);

                    modificationDetected = true;
                }

                //If additions or removals were detected, process accordingly
                if (modificationDetected)
                {
                    // Recording write times here makes the timestamp pass below skip files that
                    // were just added.
                    addedList.ForEach(item => contentOverrides.Add(item, File.GetLastWriteTime(Path.Combine(PocketXtuOverrideDir, item))));
                    removedList.ForEach(item => contentOverrides.Remove(item));
                }

                //React to any deltas in the file datestamp
                foreach (String fileName in directoryListing)
                {
                    String filePath = Path.Combine(PocketXtuOverrideDir, fileName);
                    DateTime fileUpdateTime = File.GetLastWriteTime(filePath);
                    // Every listed file is tracked by now, so the indexer cannot throw. Only a
                    // strictly newer write time triggers a reload.
                    if (fileUpdateTime > contentOverrides[fileName])
                    {
                        Log.LogInformation("PocketXtuManager->ReadContentOverrides - File change detected - {0} @ {1}", fileName, fileUpdateTime);

                        //Update the timestamp knowledge
                        contentOverrides[fileName] = fileUpdateTime;

                        //Update the file content
                        if (fileName != PocketXtuOverrideFile)
                        {
                            interconnect.AddRequiredFile(fileName, File.ReadAllBytes(filePath));
                        }
                        else
                        {
                            interconnect.InterfaceContent = File.ReadAllText(filePath);
                        }

                        modificationDetected = true;
                    }
                }

                //Notify the interfaces if the content has been modified in any way
                if (modificationDetected)
                {
                    // Clients are notified once per pass, after all additions, removals and
                    // changes.
                    interconnect.NotifyContentUpdated();
                }
            }
            catch (Exception e)
            {
                // An I/O error ends this pass early; the next poll tries again.
                Log.LogError(e, "Exception caught reading PocketXtu content overrides");
            }
        }

    }
}
