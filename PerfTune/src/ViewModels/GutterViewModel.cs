using BravaRex.Common;
using PerfTune.Interfaces;
using PerfTune.Managers;

namespace PerfTune.ViewModels
{
    /// <summary>
    /// The Viewmodel for the gutter area on the side of the UI.
    /// </summary>
    public class GutterViewModel : ViewModelBase<GutterViewModel>
    {
        /// <summary>
        /// Access the mode the UI is in depending on the PrimaryDisplayMode.
        /// </summary>
        DisplayMode mode;
        public DisplayMode DisplayMode
        {
            get { return mode; }
            set
            {
                mode = value;
                // This raises a change notification on every set, even when the value is
                // unchanged.
                NotifyPropertyChanged(p => p.DisplayMode);
            }
        }

        /// <summary>
        /// InitializeDisplayMode - Takes over the display mode of the primary display.
        /// </summary>
        public void InitializeDisplayMode()
        {
            var _primaryDisplayViewModel = IoC.Resolve<IPrimaryDisplayViewModel>();
            // The comparison avoids a redundant change notification when the gutter already
            // matches the primary display.
            if (DisplayMode != _primaryDisplayViewModel.PrimaryDisplayMode)
                this.DisplayMode = _primaryDisplayViewModel.PrimaryDisplayMode;
        }
    }
}
