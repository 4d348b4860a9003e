using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BravaRex.Common
{
    /// <summary>
    /// Opens a driver's device (\\.\name) and passes control codes to it through kernel32. When
    /// the device does not open, or kernel32 is not there, IsValid is false and callers use their
    /// Null services.
    /// </summary>
    public abstract class DriverWrapper : IDriverWrapper, IDisposable
    {
        private const uint GenericReadWrite = 0xC0000000;
        private const uint OpenExisting = 3;
        private readonly SafeFileHandle handle;

        protected DriverWrapper(string deviceName)
        {
            try
            {
                handle = CreateFile(@"\\.\" + deviceName, GenericReadWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            }
            catch (TypeLoadException ex)
            {
                Log.LogWarning("Driver {0} cannot be opened on this system: {1}", deviceName, ex.Message);
            }
        }

        public bool IsValid
        {
            get { return handle != null && !handle.IsInvalid; }
        }

        public uint DeviceIoControl(uint ioControlCode, out long outValue)
        {
            byte[] output = new byte[8];
            uint bytesReturned = 0;
            uint result = DeviceIoControl(ioControlCode, new byte[0], 0, ref output, (uint)output.Length, ref bytesReturned, IntPtr.Zero);
            outValue = BitConverter.ToInt64(output, 0);
            return result;
        }

        public uint DeviceIoControl(uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped)
        {
            if (!IsValid)
            {
                throw new DriverAccessException("The driver is not open");
            }

            return NativeDeviceIoControl(handle, ioControlCode, inBuffer, inBufferSize, outBuffer, outBufferSize, out bytesReturned, overlapped)
                ? 0u : (uint)Marshal.GetLastWin32Error();
        }

        public void Dispose()
        {
            if (handle != null)
            {
                handle.Dispose();
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool NativeDeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, uint inBufferSize,
            [Out] byte[] outBuffer, uint outBufferSize, out uint bytesReturned, IntPtr overlapped);
    }

    /// <summary>
    /// The EC watchdog timer driver (ICCWDT).
    /// </summary>
    public class WatchdogDriverWrapper : DriverWrapper
    {
        public WatchdogDriverWrapper() : base("ICCWDT")
        {
        }
    }

    /// <summary>
    /// The IOC ACPI driver (IOCACPI), served by BctServiceCore to the ACPI hardware services.
    /// </summary>
    public class AcpiDriverWrapper : DriverWrapper
    {
        public AcpiDriverWrapper() : base("IOCACPI")
        {
        }
    }

    /// <summary>
    /// The IOC BIOS driver behind the MSR, MCHBAR and PCI services.
    /// </summary>
    public class MsrDriverWrapper : DriverWrapper
    {
        public MsrDriverWrapper() : base("IOCBIOS")
        {
        }
    }
}
