namespace PlatformDetection {
    /// <summary>
    /// Interface for this component's DLL export class.
    /// </summary>
    public interface IPlatformDetect {
        /// <summary>
        /// Gets boolean flag to indicate whether iGfx is present or not
        /// </summary>
        bool IsiGfxPresent { get; }

        /// <summary>
        /// Gets boolean flag to indicate whether GT4 install check is required or not
        /// </summary>
        bool IsGt4Enable { get; }
    }
}
