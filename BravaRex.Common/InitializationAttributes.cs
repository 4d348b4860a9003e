using System;

namespace BravaRex.Common
{
    /// <summary>
    /// Marks a class whose [InitializationMethod] the hosting server runs once at start-up to
    /// register that library's services. The server runs the fixtures in ascending Order, as a
    /// fixture may use what an earlier one registered: the hardware services (0), then the
    /// hardware-access layer (1), then the application engine (2).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializationFixtureAttribute : Attribute
    {
        public int Order { get; set; }
    }

    /// <summary>
    /// Marks the static, parameterless method of an [InitializationFixture] that the server runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class InitializationMethodAttribute : Attribute
    {
    }

    /// <summary>
    /// One setting handed by the host to a library; a null LibraryName is meant for every library.
    /// </summary>
    public class ConfigurationParameter
    {
        public string LibraryName { get; set; }
        public string ParameterName { get; set; }
        public object ParameterValue { get; set; }
    }
}
