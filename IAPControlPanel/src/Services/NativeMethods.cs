namespace IAPControlPanel.Services
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Windows calls ProcessHelper uses to read an application's icon.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int ExtractIconEx(string file, int index, IntPtr largeIcons, IntPtr[] smallIcons, int icons);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DestroyIcon(IntPtr icon);
    }
}
