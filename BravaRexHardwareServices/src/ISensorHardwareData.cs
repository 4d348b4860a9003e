namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The interface to the data contained with a sensor monitor.
    /// </summary>
    public interface ISensorHardwareData
    {
        uint MonitorId { get;}
        /// <summary>
        /// Minimum and Maximum give the sensor's reporting range, in the same units as
        /// ReadSensorData.
        /// </summary>
        decimal Minimum { get; }
        decimal Maximum { get; }
    }
}
