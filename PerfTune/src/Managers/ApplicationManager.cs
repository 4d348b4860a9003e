/*
 * Process-wide static running flag and service id string, with no synchronization.
 */
namespace PerfTune.Managers
{
  public static class ApplicationManager
  {
    public static bool Running { get; set; }

    public static string ServiceId { get; set; }
  }
}
