namespace PlatformDetection
{
    /// <summary>
    /// All the processor code names
    /// </summary>
    public enum ProcessorName
    {
        /// <summary>
        /// skylake-xeon
        /// </summary>
        SkylakeE = 0,

        /// <summary>
        /// Kaby Lake
        /// </summary>
        Kabylake,

        /// <summary>
        /// Skylake
        /// </summary>
        Skylake,

        /// <summary>
        /// Broadwell-E
        /// </summary>
        BroadwellE,

        /// <summary>
        /// Broadwell
        /// </summary>
        Broadwell,

        /// <summary>
        /// HaswellE
        /// </summary>
        HaswellE,

        /// <summary>
        /// Haswell
        /// </summary>
        Haswell,

        /// <summary>
        /// Ivy Bridge
        /// </summary>
        IvyBridge,

        /// <summary>
        /// Ivy Bridge-E
        /// </summary>
        IvyBridgeE,

        /// <summary>
        /// Sandy Bridge-E 
        /// </summary>
        SandyBridgeE,

        /// <summary>
        /// Sandy Bridge
        /// </summary>
        SandyBridge,

        /// <summary>
        /// Bloomfield
        /// </summary>
        Bloomfield,

        /// <summary>
        /// Lynnfield/Clarkfield
        /// </summary>
        LynnfieldClarkfield,

        /// <summary>
        /// Gulftown
        /// </summary>
        Gulftown,

        /// <summary>
        /// Clarkdale
        /// </summary>
        Clarkdale,

        /// <summary>
        /// Other
        /// </summary>
        Other,

        /// <summary>
        /// CoffeeLake
        /// </summary>
        CoffeeLake,

        /// <summary>
        /// CannonLake
        /// </summary>
        CannonLake,

        /// <summary>
        /// Fallback when the processor is not recognised, kept apart from Other. Values are
        /// implicit and sequential from SkylakeE = 0, so this is 18 and CoffeeLake is 16. Adding or
        /// reordering members above shifts every later value, which breaks any stored or compared
        /// numbers. The names match PlatformName only up to SandyBridge (10), so never convert
        /// between the two enums by number.
        /// </summary>
        Unknown,
    }
}
