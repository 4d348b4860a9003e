/*
 * Severity levels for status messages, ordered from Info (zero) up to Error.
 */
namespace BctCore.DataStructures
{
    public enum StatusType
    {
        Info,
        Warn,
        Error
    }
}
