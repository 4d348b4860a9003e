namespace IAPControlPanel.Services
{
    using System;
    using System.Windows;
    using Intel.ApplicationPairing;
    using Microsoft.Win32;

    /// <summary>
    /// Provides helper functions for saving and restoring a window's placement.
    /// </summary>
    public sealed class WindowSizeHelper
    {
        /// <summary>
        /// Prevents a default instance of the WindowSizeHelper class from being created.
        /// </summary>
        private WindowSizeHelper()
        {
        }

        /// <summary>
        /// Saves the specified window's position.
        /// </summary>
        /// <param name="window">
        /// The window to save.
        /// </param>
        public static void Save(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            // Value names are prefixed with the window type, for example "MainWindow_left", so
            // several window types can share one key.
            var windowName = window.GetType().Name;
            var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Intel\\IAP");
            if (key != null)
            {
                // Positions are truncated to whole units, for example a Left of 100.6 is stored as
                // 100.
                key.SetValue(windowName + "_left", (int)window.Left);
                key.SetValue(windowName + "_top", (int)window.Top);
                key.SetValue(windowName + "_width", (int)window.Width);
                key.SetValue(windowName + "_height", (int)window.Height);
            }
        }

        /// <summary>
        /// Restores the specified main window's position.
        /// </summary>
        /// <param name="window">
        /// The main window to restore.
        /// </param>
        public static void Load(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            var windowName = window.GetType().Name;
            try
            {
                var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Intel\\IAP");
                if (key != null)
                {
                    // A missing value comes back as null, and unboxing it throws the
                    // NullReferenceException caught below. Values read before the missing one stay
                    // applied.
                    window.Left = (int)key.GetValue(windowName + "_left");
                    window.Top = (int)key.GetValue(windowName + "_top");
                    window.Width = (int)key.GetValue(windowName + "_width");
                    window.Height = (int)key.GetValue(windowName + "_height");
                }
            }
            catch (NullReferenceException)
            {
                // One or more registry keys don't exist so ignore them; the defaults are used.
            }
        }
    }
}
