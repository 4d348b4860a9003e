namespace PerfTune.Managers
{
    using BravaRex.Common;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Media;
    using BravaRex.Common;
    using PerfTune.Managers.Interfaces;
    using PerfTuneCommon;

    /// <summary>
    /// This manager is repsonsible for assigning colors to controllers
    /// </summary>
    public class CoolingManager : ICoolingManager
    {
        /// <summary>
        /// Controller color storage
        /// </summary>
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>
        /// Initializes a new instance of the CoolingManager class.
        /// </summary>
        public CoolingManager()
        {
        }

        /// <summary>
        /// Gets the color of the controller id and assigns a new color, if need be.
        /// Each controllerid could be the same across zones so we have to account for
        /// that in our key generation by using both pieces of information.
        /// </summary>
        /// <param name="controllerId">Controller's id</param>
        /// <param name="zoneId">Zone the controller belongs to</param>
        /// <returns>Controller's current color</returns>
        public Color GetControllerColor(string controllerId, string zoneId)
        {
            Error.Check(!string.IsNullOrEmpty(zoneId), "Null or empty zone id passed to GetControllercolor");
            Error.Check(!string.IsNullOrEmpty(controllerId), "Null or empty controller id passed to GetControllerColor");
            Error.Check(this.colors != null, "Colors dictionary was null");

            // The key joins both ids because the same controller id can occur in several zones.
            // Once a pair has a colour, it keeps it for the life of this manager.
            string key = controllerId + zoneId;
            if (this.colors.ContainsKey(key))
            {
                return this.colors[key];
            }

            IColorManager colorManager = IoC.Resolve<IColorManager>();
            Error.Check(colorManager != null, "Color manager was null in GetControllerColor");
            // Colours already given to any pair are excluded, so pairs get distinct colours for as
            // long as unused configuration colours remain.
            IEnumerable<Color> availableColors = colorManager.GetConfigurationColors().Where<Color>(p => !this.colors.Values.Contains(p));
            // This fails once every configuration colour is in use, so the number of distinct
            // pairs is capped by the configuration colour count.
            Error.Check(availableColors.Count<Color>() > 0, "No available colors in GetControllerColor, we're assuming 4 controllers exist at most");
            // The first unused colour in configuration order is taken, so which pair gets which
            // colour depends on request order.
            this.colors[key] = availableColors.First<Color>();
            return this.colors[key];
        }
    }
}
