/*
 * Kinds of monitor reading; Unknown is value zero, so it is the enum's default.
 */
namespace BctCore.DataStructures
{
    public enum MonitorType
    {
        Unknown,
        Fan,
        Voltage,
        Thermal
    }
}
