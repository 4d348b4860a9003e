namespace IAPControlPanel.Services
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Reflection;
    using System.Security.Principal;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Provides helper functions for managing processes
    /// </summary>
    internal class ProcessHelper
    {
        /// <summary>
        /// Prevents a default instance of the ProcessHelper class from being created.
        /// </summary>
        private ProcessHelper()
        {
        }

        /// <summary>
        /// Instructs Windows to run this application with administrative privileges.  The process
        /// will prompt for the permission to continue.
        /// </summary>
        /// <returns>
        /// True, if successful, false, otherwise.
        /// </returns>
        public static bool RunSelfAsElevated()
        {
            try
            {
                var assemblyFile = Assembly.GetExecutingAssembly().GetName().CodeBase;
                // The runas verb only takes effect with UseShellExecute, which makes Windows show
                // the elevation prompt.
                var startInfo = new ProcessStartInfo(assemblyFile)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Environment.CurrentDirectory,
                    Verb = "runas"
                };

                // Returns once the new process has started, so true means the launch succeeded,
                // not that the elevated instance is up.
                Process.Start(startInfo);
            }
            catch (Win32Exception ex)
            {
                // Detect UAC prompt was canceled
                if (ex.NativeErrorCode == 1223)
                {
                    return false;
                }

                // Any other Win32 failure is shown to the user as its raw message.
                MessageBox.Show(ex.Message);
                return false;
            }
            catch (FileNotFoundException ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Gets a value indicating whether the current process is elevated or not
        /// </summary>
        public static bool IsElevated
        {
            get
            {
                var identity = WindowsIdentity.GetCurrent();
                if (identity != null)
                {
                    var principal = new WindowsPrincipal(identity);
                    // Under UAC a filtered administrator token does not report the Administrator
                    // role, so this reflects elevation rather than group membership alone.
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current process is non-elevated or not
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Called from XAML")]
        public static bool IsNonElevated
        {
            get
            {
                // This is used in the XAML
                return !IsElevated;
            }
        }

        /// <summary>
        /// Gets a BitmapSource object, loaded from the specified icon path
        /// </summary>
        /// <param name="iconPath">
        /// Path of the module and the integer index of the icon in that module, delimited by a comma.
        /// </param>
        /// <returns>
        /// A BitmapSource object.
        /// </returns>
        public static BitmapSource GetSmallIconBitmap(string iconPath)
        {
            BitmapSource iconBitmap = null;
            // Holds one small-icon handle; the large-icon argument is passed as zero, so no large
            // icon is extracted.
            var icons = new IntPtr[] { IntPtr.Zero };
            var iconIndex = 0;
            int numbericIconsRead = 0;

            // A null or empty path means there is no icon, and the method returns null rather than
            // an empty image.
            if (string.IsNullOrEmpty(iconPath))
            {
                return null;
            }

            // Splits only at the first comma. For example "C:\app.exe,3" gives the module
            // "C:\app.exe" and index 3; with no comma the index stays 0. A non-numeric index makes
            // int.Parse throw.
            var iconPathParts = iconPath.Split(",".ToCharArray(), 2);
            if (iconPathParts.Length == 2)
            {
                iconIndex = int.Parse(iconPathParts[1], System.Globalization.CultureInfo.InvariantCulture);
            }

            try
            {
                numbericIconsRead = NativeMethods.ExtractIconEx(iconPathParts[0], iconIndex, IntPtr.Zero, icons, 1);
                if (numbericIconsRead > 0 && icons[0] != IntPtr.Zero)
                {
                    iconBitmap = Imaging.CreateBitmapSourceFromHIcon(icons[0], System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
            finally
            {
                // Call DestroyIcon to release the unmanaged resources for the icon handle returned above
                if (numbericIconsRead > 0 && icons[0] != IntPtr.Zero)
                {
                    NativeMethods.DestroyIcon(icons[0]);
                }
            }

            return iconBitmap;
        }
    }
}
