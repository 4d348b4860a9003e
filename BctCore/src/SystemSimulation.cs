using System.Diagnostics.CodeAnalysis;
using System.IO;
using BravaRex.Common;
using BravaRex.HardwareServices.SystemSimulator;

namespace BctCore
{
    /// <summary>
    /// Static utility class to query the simulatino engine
    /// </summary>
    public static class SystemSimulation
    {
        /// <summary>
        /// This cache stays null until a file loads successfully. A failed or missing load is
        /// therefore retried on every call.
        /// </summary>
        static BasicSystemSimulator simulator = null;

        /// <summary>
        /// Overloads the cached simulator object
        /// </summary>
        public static void OverloadSimulator(BasicSystemSimulator sim)
        {
            simulator = sim;
        }

        /// <summary>
        /// Gets the simulation options
        /// </summary>
        public static SimulationOptions GetSimulationOptions()
        {
            // Unlike IsSimulatorActive, this never triggers a load. It returns null until
            // something has loaded or overloaded the simulator.
            if (simulator != null)
            {
                return simulator.GetSimulationOptions();
            }

            return null;
        }

        /// <summary>
        /// Checks to see if the controlled simulation environment is active
        /// </summary>
        /// <returns>True if simulation is active, otherwise defaults back to normal operation</returns>
        public static bool IsSimulatorActive()
        {
            LoadSimulator();
            if (simulator == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the simulation model
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Should not be an issue")]
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Item is saved")]
        public static BasicSystemSimulator LoadSimulator()
        {
            if (simulator != null)
            {
                return simulator;
            }

            try
            {
                // Reads system.txt from the app data directory. If the file exists but Load
                // returns false, the method returns null.
                string simFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "system.txt");
                if (File.Exists(simFile))
                {
                    // Check to see if we are enabled
                    using (StreamReader reader = File.OpenText(simFile))
                    {
                        // Read the data 
                        string data = reader.ReadToEnd();
                        BasicSystemSimulator sim = new BasicSystemSimulator();
                        if (sim.Load(data))
                        {
                            simulator = sim;
                        }

                        return simulator;
                    }
                }
                else
                {
                    // No simulator
                    Log.LogInformation("No System text simulation file located");
                    return null;
                }
            }
            catch
            {
                // Occassional read conflicts with other processes
            }

            // Return the sim
            return null;
        }
    }
}
