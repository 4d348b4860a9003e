using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StandardTheme
{
    /// <summary>
    /// The window every PerfTune window derives from: it may hide its title bar, be let maximize,
    /// and closes on Escape unless told not to.
    /// </summary>
    public class CustomWindow : Window
    {
        static CustomWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomWindow), new FrameworkPropertyMetadata(typeof(CustomWindow)));
        }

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

        /// <summary>
        /// Joins the header of the theme's template: dragging it moves the window, and its close
        /// button goes through Close, so the window's Closing handlers still decide.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Header") is UIElement header)
            {
                header.MouseLeftButtonDown += (sender, e) => DragMove();
            }

            if (GetTemplateChild("PART_Minimize") is Button minimize)
            {
                minimize.Click += (sender, e) => WindowState = WindowState.Minimized;
            }

            if (GetTemplateChild("PART_Maximize") is Button maximize)
            {
                maximize.Click += (sender, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }

            if (GetTemplateChild("PART_Close") is Button close)
            {
                close.Click += (sender, e) => Close();
            }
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
