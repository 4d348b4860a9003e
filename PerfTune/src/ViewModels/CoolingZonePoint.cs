namespace PerfTune.ViewModels
{
    /// <summary>
    /// Defines the strongly typed point value of a fan graph point
    /// </summary>
    public struct CoolingZonePoint
    {
        /// <summary>
        /// Gets or sets the duty cycle (average fan speed) value of this point
        /// </summary>
        public decimal DutyCycle { get; set; }

        /// <summary>
        /// Gets or sets the temperature value of this point
        /// </summary>
        public decimal Temperature { get; set; }
    }
}
