/*
 * Holds clock frequency values, limits and flag words in one plain struct, laid out for marshaling
 * to native memory.
 */
namespace Interop.IccProxy {
    
    
    /// <summary>
    /// Sequential layout with Pack=4 keeps the declared field order and caps alignment at four
    /// bytes, so reordering or resizing fields changes the memory layout.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct _ICC_CLOCK_SETTINGSEx {
        
        public uint Frequency;
        
        public uint UserFrequency;
        
        public uint MaxFrequency;
        
        public uint MinFrequency;
        
        public _ICC_SSC_MODE SscMode;
        
        public byte SscPercent;
        
        public byte MaxSscPercent;
        
        public ushort CurrentFlags;
        
        public ushort SupportFlags;
    }
}
