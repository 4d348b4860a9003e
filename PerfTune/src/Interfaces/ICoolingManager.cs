/*
 * Maps a controller id and zone id pair to a WPF display Color.
 */
using System.Windows.Media;

namespace PerfTune
{
    public interface ICoolingManager
    {
        Color GetControllerColor(string controllerId, string zoneId);
    }
}
