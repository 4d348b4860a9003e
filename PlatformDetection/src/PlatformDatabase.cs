namespace PlatformDetection
{
    /// <summary>
    /// All the platform code names
    /// </summary>
    public enum PlatformName
    {
        /// <summary>
        /// SkylakeE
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
        /// Nehalem
        /// </summary>
        Nehalem,

        /// <summary>
        /// Other
        /// </summary>
        Other,

        /// <summary>
        /// Coffee Lake
        /// </summary>
        CoffeeLake,
        
        /// <summary>
        /// Cannon Lake
        /// </summary>
        CannonLake,

        /// <summary>
        /// Fallback when the platform is not recognised, with the value 15. Here Nehalem is 11,
        /// Other 12 and CoffeeLake 13, so these numbers differ from ProcessorName's. Inserting
        /// members anywhere above shifts this value.
        /// </summary>
        Unknown,
    }

    /// <summary>
    /// Form factor of the machine, recorded separately from the platform generation.
    /// </summary>
    public enum PlatformType
    {
        Desktop = 0,

        Mobile,

        /// <summary>
        /// Fallback when the form factor cannot be determined, with the value 2.
        /// </summary>
        Unknown,
    }
}
