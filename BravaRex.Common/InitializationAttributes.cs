using System;

namespace BravaRex.Common
{
    /// <summary>
    /// Marks a class whose [InitializationMethod] the hosting server runs once at start-up to
    /// register that library's services.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializationFixtureAttribute : Attribute
    {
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
