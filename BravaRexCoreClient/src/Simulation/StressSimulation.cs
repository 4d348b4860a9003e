/*
 * Holds the three decimal values parsed from one row of the stress simulation file.
 */
namespace BravaRex.Core.Client.Simulation
{
    public class StressSimulation
    {
        public decimal CrashAt { get; set; }
        public decimal ThrottleAt { get; set; }
        public decimal FreqNotMetAt { get; set; }
    }
}
