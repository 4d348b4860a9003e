using System.Windows;
using System.Windows.Input;

namespace StandardTheme
{
    /// <summary>
    /// The window every PerfTune window derives from: it may hide its title bar, be let maximize,
    /// and closes on Escape unless told not to.
    /// </summary>
    public class CustomWindow : Window
    {
        public CustomWindow()
        {
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>Whether the system title bar shows; without it the window draws its own header.</summary>
        public bool DisplayTitle
        {
            get { return WindowStyle != WindowStyle.None; }
            set { WindowStyle = value ? WindowStyle.SingleBorderWindow : WindowStyle.None; }
        }

        /// <summary>Whether Escape is kept from closing the window.</summary>
        public bool CloseDisable { get; set; }

        /// <summary>Whether Escape closes the window.</summary>
        public bool CanEscapeClose { get; set; } = true;

        public void UpdateWindowState(WindowState state)
        {
            WindowState = state;
        }

        /// <summary>Lets the window be maximized and resized.</summary>
        public void ShowMaximize()
        {
            ResizeMode = ResizeMode.CanResize;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && CanEscapeClose && !CloseDisable)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
