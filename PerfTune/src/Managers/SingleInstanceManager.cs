using BravaRex.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PerfTune.Managers
{
    /// <summary>
    /// This class can be used to manage multiple instances of a process
    /// </summary>
    public class SingleInstanceManager
    {
        /// <summary>
        /// Decides once, at construction, whether this process is the first instance; later ones
        /// send their arguments to it over a named pipe and should then exit.
        /// </summary>
        public SingleInstanceManager(string[] args)
        {
            string sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture);

            // Create global unique identifier with session id to allow same exe in different
            // user sessions.
            globalInstanceString = string.Format(@"Global\{{{0}}}", instanceGuidIdentifier);

            // The session id is appended so each session has its own mutex and pipe name.
            this.instanceString = this.instanceGuidIdentifier.ToString() + sessionId;            

            try
            {
                // Owned for the process lifetime; releasing or collecting it would let a second
                // copy in this session become first.
                this.singleInstanceLock = new Mutex(true, this.instanceString, out this.firstInstance);

                Log.LogImportant("Created a mutex for instance {0} firstInstance ? {1}", this.instanceString, this.firstInstance);

                // The Global\ mutex spans all sessions; IsGlobalInstance tells whether any other
                // session already holds it.
                this.globalInstanceLock = new Mutex(true, globalInstanceString, out this.globalInstance);

                Log.LogImportant("Created a mutex for global instance {0} globalInstance ? {1}", globalInstanceString, this.globalInstance);
            }
            catch (Exception ope)
            {
                Log.LogError(ope + "Failed to create or open the single instance mutex lock; " +
                    "must assume that this is the first instance.");
                // If the mutex cannot be created, running twice is preferred over not running at
                // all.
                this.firstInstance = this.singleInstanceLock == null || this.firstInstance;
            }

            if (this.firstInstance)
            {
                // The pipe server runs on a pool thread and loops forever, taking one client
                // connection at a time.
                System.Threading.ThreadPool.QueueUserWorkItem(e1 => this.ArgumentsServer());

                // Note that the global instance lock is released after the argument server is
                // setup, if it is created using this method. That way the local instance lock
                // and local instance pipeline name can use the same logic and there won't be a window
                // where either lock exists where the other doesn't.
                // (the memory associated with the lock is reference counted so can still dispose
                // of the instance immediately)
                if (this.globalInstance)
                {
                    this.globalInstanceLock.ReleaseMutex();
                }
            }
            else
            {
                // Arguments are sent here; the caller still has to end this process.
                TransferArgumentsToCurrentInstance(args);
            }
        }
        public delegate void ArgumentsReceivedDelegate(string[] arguments);
        public event ArgumentsReceivedDelegate ArgumentsReceived;
        public bool IsFirstInstance
        {
            get { return this.firstInstance; }
        }
        public bool IsGlobalInstance
        {
            get
            {
                return this.globalInstance;
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed twice")]
        private void ArgumentsServer()
        {
            try
            {
                while (true)
                {
                    using (NamedPipeServerStream svrPipe = new NamedPipeServerStream(this.instanceString))
                    {
                        using (StreamReader reader = new StreamReader(svrPipe))
                        {
                            svrPipe.WaitForConnection();
                            List<string> args = new List<string>();
                            // Reads lines until the client disconnects; ReadLine returns null at
                            // end of stream, so the list can end with null entries.
                            while (svrPipe.IsConnected)
                            {
                                args.Add(reader.ReadLine());
                            }
                            if (this.ArgumentsReceived != null)
                            {
                                // Raised on the pool thread; handlers must marshal to the UI
                                // thread themselves.
                                this.ArgumentsReceived(args.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error ends the loop for good, so later instances can no longer pass
                // arguments.
                Log.LogError("Error passing arguments in ArgumentServer.\n" + ex.ToString());
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Not disposed twice")]
        private void TransferArgumentsToCurrentInstance(string[] args)
        {
            try
            {
                using (NamedPipeClientStream clientPipe = new NamedPipeClientStream(this.instanceString))
                {
                    using (StreamWriter writer = new StreamWriter(clientPipe))
                    {
                        // Most times this should only require 15ms or so, but in people's environments
                        // this takes as long as 70ms, so setting a larger timeout just to be safe.
                        clientPipe.Connect(150);
                        foreach (var value in args)
                        {
                            writer.WriteLine(value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Could not transmit arguments to current instance");
            }
        }


        private Mutex singleInstanceLock;
        private Mutex globalInstanceLock;
        private bool firstInstance;
        private bool globalInstance;
        private string instanceString;
        private string globalInstanceString;
        // Guid for this application, can be regenerated to change.
        private Guid instanceGuidIdentifier = new Guid("8C7A03B7-6218-4F58-A90F-D1E58E4856C1");

    }
}
