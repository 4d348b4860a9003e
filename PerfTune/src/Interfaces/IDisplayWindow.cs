/*
 * Lets view models read and drive the host window without a direct Window reference. It covers
 * size, location, Left and Top, WindowState, the gutter and dap measurements, and an Initializing
 * flag.
 */
using System.Windows;

namespace PerfTune
{
    public interface IDisplayWindow
    {
        double ActualGutterHeight { get; }
        double DapWidth { get; }
        double DisplayWidth { get; }
        WindowState GetWindowState();
        bool Initializing { get; }
        void SetInitialWindowState(WindowState state);
        void UpdateWindowState(WindowState state);
        double WindowHeight { get; set; }
        Point WindowLocation { get; set; }
        double WindowWidth { get; set; }
        double Left { get; set; }
        double Top { get; set; }
    }
}
