/*
 * Holds one chart line as a list of CoolingZonePoint values, created empty so points can be
 * appended without a null check.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using PerfTune.Utilities;

namespace PerfTune.ViewModels
{
    public class ControllerLine
    {

        public ControllerLine()
        {
            this.Points = new List<CoolingZonePoint>();
        }

        public List<CoolingZonePoint> Points { get; set; }

    }
}
