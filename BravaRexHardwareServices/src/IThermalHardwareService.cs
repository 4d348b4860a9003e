/*
 * Declares thermal hardware access: sensor and fan controller listings, sensor reads by monitor
 * id, monitoring start and stop, and controller duty-cycle writes.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    public interface IThermalHardwareService
    {
        IEnumerable<ISensorHardwareData> SensorData { get; }
        IEnumerable<IControllerHardwareData> FanControllerData { get; }
        decimal ReadSensorData(uint monitorId);
        void StartMonitoring();
        void StopMonitoring();
        bool WriteControllerDutyCycle(uint controllerId, bool automatic, decimal dutyCycle);
    }
}
