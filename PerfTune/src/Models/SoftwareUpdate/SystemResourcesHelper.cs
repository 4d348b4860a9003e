/*
 * Exposes a culture and a fixed "x64" platform string as static properties. The culture is the
 * current thread's UI culture unless its name is empty, as it is for the invariant culture; in
 * that case the executing assembly's neutral resources language is used.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace PerfTune.Models.SoftwareUpdate
{
  public class SystemResourcesHelper : ResourceManager
  {
    public static CultureInfo SystemCulture
    {
      get
      {
        return GetUltimateFallbackCulture();
      }
    }

    public static string SystemConfiguration
    {
      get
      {
        return "x64";
      }
    }

    private static CultureInfo GetUltimateFallbackCulture()
    {
      CultureInfo cultureInfo = Thread.CurrentThread.CurrentUICulture;
      if (string.IsNullOrEmpty(cultureInfo.Name))
      {
        cultureInfo = ResourceManager.GetNeutralResourcesLanguage(Assembly.GetExecutingAssembly());
      }

      return cultureInfo;
    }
  }
}
