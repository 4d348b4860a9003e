/*
 * Supplies the list of configuration colours and a default colour per DefaultColorKey.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace PerfTune.Managers
{
    public interface IColorManager
    {
        List<Color> GetConfigurationColors();
        Color GetDefaultColor(DefaultColorKey key);
    }
}
