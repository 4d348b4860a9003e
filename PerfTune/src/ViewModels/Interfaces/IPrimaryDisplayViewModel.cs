/*
 * The main window view model contract: Initialize receives the IDisplayWindow, and the view
 * reports size, location, row and width changes back through the Update methods. The model in turn
 * exposes initial dimensions and width limits. Display mode and current view changes each have an
 * event.
 */
using System.ComponentModel;
using System.Windows;

namespace PerfTune.ViewModels
{
    public interface IPrimaryDisplayViewModel
    {
        string ActiveView { get; }
        void ChangeDisplayMode(DisplayMode mode);
        void ChangeView(CurrentView view);
        double DefaultCompactModeHeight { get; }
        bool InitialDapVisible { get; }
        double InitialDapWidthPct { get; }
        void Initialize(IDisplayWindow window);
        bool IsDapExpanded { get; }
        bool IsDisplayModeChanging();
        bool IsGutterExpanded { get; }
        double MaxDapWidth { get; }
        double MinDapWidth { get; }
        /// <summary>
        /// MinimizeOnStartup is the only settable property here.
        /// </summary>
        bool MinimizeOnStartup { get; set; }
        event DisplayDimensionsChanged OnDisplayDimensionsChanged;
        event ViewChangedHandler OnViewChanged;
        event DisplayModeChangedHandler OnViewModeChanged;
        void PersistWindowState();
        DisplayMode PrimaryDisplayMode { get; }
        event PropertyChangedEventHandler PropertyChanged;
        bool ShowLegalDisclaimer();
        bool ShowProfileWarningDisclaimer();
        void UpdateDapWidth(double width);
        void UpdateGutterHeight(double height);
        /// <summary>
        /// Takes the grid, header, display and gutter heights together in one call.
        /// </summary>
        void UpdateRowSizes(double gridHeight, double headerHeight, double displayHeight, double gutterHeight);
        void UpdateWindowLocation(Point location);
        void UpdateWindowSize(double actualHeight, double actualWidth);
        double WindowHeight { get; }
        Point WindowLocation { get; }
        double WindowWidth { get; }
    }
}
