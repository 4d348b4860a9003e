/*
 * Hosts a CoreServer inside a Windows service. OnStart starts a separate thread that initializes
 * the shared static server with one runningAsService parameter and starts it, so OnStart itself
 * returns at once. A stop request raised by the server, or the end of a user session, goes through
 * ServiceBase.Stop into OnStop, which stops and disposes the server and then the service.
 */
using BravaRex.Common;
using BravaRex.Core.Server;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;

namespace XtuService
{
    public class XtuService1 : ServiceBase
    {
        private IContainer components = null;
        /// <summary>
        /// Static, so every instance of this class subscribes to and disposes this one server.
        /// </summary>
        private static CoreServer coreServer = new CoreServer();
        private static List<ConfigurationParameter> defaultLibraryConfiguration = new List<ConfigurationParameter>() {
           new ConfigurationParameter() {
                 LibraryName = null, ParameterName = "runningAsService", ParameterValue = true
           }
        };

        public XtuService1()
        {
            // Routes the server's own stop request through ServiceBase.Stop, so OnStop performs
            // the shutdown.
            coreServer.ServiceStopRequested += () => Stop();
            InitializeComponent();
        }

        private void ThreadedOnStart()
        {
            coreServer.Initialize(defaultLibraryConfiguration);
            coreServer.Start();
        }

        protected override void OnStart(string[] args)
        {
            // The value is in milliseconds, so this asks the service control manager to wait two
            // more minutes.
            RequestAdditionalTime(120000);
            Thread service = new Thread(ThreadedOnStart);
            // A foreground thread keeps the process alive while the server initializes and runs.
            service.IsBackground = false;
            service.Start();
            SystemEvents.SessionEnded += SessionEnded;
        }

        protected override void OnStop()
        {
            // The server is stopped before it is disposed, and the service itself is disposed
            // last.
            coreServer.Stop();
            coreServer.Dispose();
            Dispose();
        }

        private void SessionEnded(object sender, SessionEndedEventArgs e)
        {
            // Unsubscribe first so this handler calls Stop at most once per subscription.
            SystemEvents.SessionEnded -= SessionEnded;
            Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "XTUService";
        }
    }
}
