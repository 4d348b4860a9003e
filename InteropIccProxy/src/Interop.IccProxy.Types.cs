namespace Interop.IccProxy {
    
    
    /// <summary>
    /// Spread-spectrum mode of a clock, one byte wide as the native settings structure stores it.
    /// </summary>
    public enum _ICC_SSC_MODE : byte {
        
        ICC_SSC_NONE = 0,
        
        ICC_SSC_DOWN = 1,
        
        ICC_SSC_CENTER = 2,
        
        ICC_SSC_UP = 3,
    }
    
    /// <summary>
    /// The lowest and highest frequency, in Hz, that a clock can be set to.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct _ICC_CLOCK_RANGES {
        
        public uint FrequencyMin;
        
        public uint FrequencyMax;
    }
}
