/*
 * Hosts a CoreServer in a console process: it initializes it with one parameter setting
 * runningAsService to true, starts it, blocks until Enter is pressed, then stops it, printing any
 * exception rather than letting it end the process.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.Core.Server;

namespace XtuServerConsole
{
    static class Program
    {
        private static CoreServer coreServer = new CoreServer();
        private static List<ConfigurationParameter> defaultLibraryConfiguration = new List<ConfigurationParameter>{
                new ConfigurationParameter{
                    LibraryName = null, ParameterName="runningAsService", ParameterValue=true
                }
            };
        public static void Main()
        {
            try
            {
                coreServer.Initialize(defaultLibraryConfiguration);
                coreServer.Start();

                Console.WriteLine("Server Started - Press Enter to Terminate");
                Console.ReadLine();

                // Reached only if Initialize and Start succeeded; an exception from either skips
                // Stop.
                coreServer.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unhandled Exception");
                Console.WriteLine(ex.ToString());
            }
        }

    }
}
