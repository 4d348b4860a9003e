namespace PerfTune.ViewModels.ManualTuning
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// Thermal controller line for display on the controller graph.
    /// </summary>
    public class ThermalControllerLine : ViewModelBase<ThermalControllerLine>
    {
        private Color lineColor;
        
        private bool isVisible;
        
        private int zIndex;

        /// <summary>
        /// Initializes a new instance of the ThermalControllerLine class.
        /// </summary>
        public ThermalControllerLine()
        {
            // Starts with an empty point list, light blue and visible. ZIndex stays 0 until it is
            // set.
            this.DisplayLine = new ControllerLine();
            this.lineColor = Colors.LightBlue;
            this.isVisible = true;
        }

        /// <summary>
        /// Gets or sets the thermal zone id that corresponds to this line
        /// </summary>
        public string ZoneId { get; set; }

        /// <summary>
        /// Gets or sets the Z index of the line
        /// </summary>
        public int ZIndex
        {
            get
            {
                return this.zIndex;
            }

            set
            {
                this.zIndex = value;
                this.NotifyPropertyChanged(p => p.ZIndex);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the line is visible. Used for selection of visible lines
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return this.isVisible;
            }

            set
            {
                this.isVisible = value;
                this.NotifyPropertyChanged(p => p.IsVisible);
            }
        }

        /// <summary>
        /// Gets the line color
        /// </summary>
        public SolidColorBrush LineColor
        {
            get
            {
                // A new brush is built on each read. SetLineColor raises the change so that
                // bindings fetch the new brush.
                return new SolidColorBrush(this.lineColor);
            }
        }

        /// <summary>
        /// Gets or sets the actual thermal controller line
        /// </summary>
        public ControllerLine DisplayLine { get; set; }

        /// <summary>
        /// Gets or sets the id of the controller
        /// </summary>
        public string ControllerId { get; set; }

        /// <summary>
        /// Set the line color and notify of the change
        /// </summary>
        /// <param name="curColor">New color to set the line to</param>
        public void SetLineColor(Color curColor)
        {
            this.lineColor = curColor;
            this.NotifyPropertyChanged(p => p.LineColor);
        }

        /// <summary>
        /// Used to reset the lines of the graph
        /// </summary>
        public void ResetLines()
        {
            // Raises no change notification, so the graph keeps its old shape until Refresh or
            // AddLine runs.
            this.DisplayLine.Points.Clear();
        }

        /// <summary>
        /// Used to refresh the datacontext so that updating the cooling points updates the cooling graph
        /// </summary>
        public void Refresh()
        {
            // Adding or clearing points changes the list in place, so DisplayLine is announced
            // again to make the binding rerun the converter.
            this.NotifyPropertyChanged(p => p.DisplayLine);
        }

        /// <summary>
        /// Used to render a single cooling zone’s set of points
        /// </summary>
        /// <param name="offMode">Whether the cooling device only has a Off mode.</param>
        /// <param name="minPoint">The minimum point of the set of points</param>
        /// <param name="highPoint">The high point of the set of points</param>
        /// <param name="allPoint">The all point of the set of points</param>
        /// <param name="zoneId">The Id of the controller</param>
        public void AddLine(bool offMode, CoolingZonePoint minPoint, CoolingZonePoint highPoint, CoolingZonePoint allPoint, string zoneId)
        {
            // Points are appended to DisplayLine. Call ResetLines first, or the new shape follows
            // the old one in the same list.
            this.ZoneId = zoneId;
            // The 0 to 150 range matches the width scale in CoolingGraphConverter.
            const int StartTemp = 0;
            const int EndTemp = 150;
            
            // CoolingZonePoint is a struct, so these clamps and the changes below alter local
            // copies only; the caller's points stay as they were. Negative temperatures are raised
            // to 0, the start of the graph.
            if (minPoint.Temperature < 0)
            {
                minPoint.Temperature = 0;                
            }

            if (highPoint.Temperature < 0)
            {
                highPoint.Temperature = 0;   
            }

            if (allPoint.Temperature < 0)
            {
                allPoint.Temperature = 0;                
            }

            // The all point lies left of the high point, so the high point has to move to the all
            // point's temperature.
            if (allPoint.Temperature < highPoint.Temperature)
            {
                if (allPoint.Temperature < minPoint.Temperature)
                {
                    // The all point is also below the minimum, so high and all collapse onto the
                    // minimum temperature.
                    allPoint.Temperature = minPoint.Temperature;
                    highPoint.Temperature = minPoint.Temperature;
                }
                else
                {
                    // using the min and high point, calculate the angle
                    double a = (double)(highPoint.Temperature - minPoint.Temperature);
                    double b = (double)(highPoint.DutyCycle - minPoint.DutyCycle);
                    double c = Math.Sqrt((a * a) + (b * b));

                    // The angle steps keep the min-to-high slope: tan(90 - asin(b/c)) equals a/b,
                    // so newb = (all temperature - min temperature) * b / a. Here a > 0 because
                    // high > all >= min. Example: min (40, 20), high (80, 60), all at 60 give a =
                    // 40, b = 40, an angle of 45 and newb = 20, so high becomes (60, 40).
                    double angleOfHighPoint = b / c;
                    double radians = this.RadianToDegree(Math.Asin(angleOfHighPoint));
                  
                    a = (double)allPoint.Temperature - (double)minPoint.Temperature;
                    radians = 90 - radians;
                    double newb = a / Math.Tan(this.DegreeToRadian(radians));

                    highPoint.DutyCycle = minPoint.DutyCycle + (decimal)newb;
                    highPoint.Temperature = allPoint.Temperature;
                }
            }

            // Reached when the high point started below the minimum temperature and the all point
            // did not; the minimum is pulled down to it.
            if (minPoint.Temperature > highPoint.Temperature)
            {
                minPoint.Temperature = highPoint.Temperature;
            }

            // In off mode the line stays at zero duty up to the minimum temperature and then
            // jumps. Otherwise it starts at the minimum duty from 0.
            if (!offMode)
            {
                this.DisplayLine.Points.Add(new CoolingZonePoint() { DutyCycle = minPoint.DutyCycle, Temperature = StartTemp });
            }
            else
            {
                this.DisplayLine.Points.Add(new CoolingZonePoint() { DutyCycle = 0, Temperature = StartTemp });
                this.DisplayLine.Points.Add(new CoolingZonePoint() { DutyCycle = 0, Temperature = minPoint.Temperature });
            }

            this.DisplayLine.Points.Add(minPoint);
            this.DisplayLine.Points.Add(highPoint);
            // Points go in rising temperature. This extra point makes a vertical step at the all
            // temperature, from the high duty to the all duty. The last point holds the all duty
            // flat out to 150.
            this.DisplayLine.Points.Add(new CoolingZonePoint() { DutyCycle = highPoint.DutyCycle, Temperature = allPoint.Temperature });
            this.DisplayLine.Points.Add(allPoint);
            this.DisplayLine.Points.Add(new CoolingZonePoint() { DutyCycle = allPoint.DutyCycle, Temperature = EndTemp });

            this.NotifyPropertyChanged(p => p.DisplayLine);
            // Only lines with this controller id are raised to ZIndex 5, above lines left at the
            // default 0.
            if (this.ControllerId == "02")
            {
                this.ZIndex = 5;
            }
        }

        /// <summary>
        /// Convert the degree to radian
        /// </summary>
        /// <param name="angle">Angle in degree</param>
        /// <returns> Angle in radian </returns>
        private double DegreeToRadian(double angle)
        {
            return (Math.PI * angle) / 180.0;
        }

        /// <summary>
        /// Convert the radian to degree
        /// </summary>
        /// <param name="angle">Angle in radian</param>
        /// <returns>Angle in degree</returns>
        private double RadianToDegree(double angle)
        {
            return angle * (180.0 / Math.PI);
        }

        /// <summary>
        /// Individual line between two points
        /// </summary>
        private class SubLine
        {
            /// <summary>
            /// Gets or sets the min point of the subline
            /// </summary>
            public CoolingZonePoint MinPoint { get; set; }

            /// <summary>
            /// Gets or sets gets or sets the high point of the subline
            /// </summary>
            public CoolingZonePoint HighPoint { get; set; }

            /// <summary>
            /// Gets or sets the all point of the subline
            /// </summary>
            public CoolingZonePoint AllPoint { get; set; }
        }
    }
}
