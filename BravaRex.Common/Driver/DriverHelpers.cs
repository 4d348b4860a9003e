using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace BravaRex.Common
{
    public static class DriverHelpers
    {
        private const uint FileDeviceUnknown = 0x22;

        /// <summary>
        /// The control code of a driver function: CTL_CODE(FILE_DEVICE_UNKNOWN, function,
        /// METHOD_BUFFERED, FILE_ANY_ACCESS).
        /// </summary>
        public static uint CreateCode(uint function)
        {
            return (FileDeviceUnknown << 16) | (function << 2);
        }
    }

    /// <summary>
    /// Copies structures to and from the byte buffers that drivers exchange, in their marshalled
    /// layout.
    /// </summary>
    public static class StructSerializer
    {
        public static byte[] RawSerialize(object item)
        {
            int size = Marshal.SizeOf(item);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(item, buffer, false);
                byte[] data = new byte[size];
                Marshal.Copy(buffer, data, 0, size);
                return data;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static T RawDeserialize<T>(byte[] data, int offset = 0)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, offset, buffer, size);
                return (T)Marshal.PtrToStructure(buffer, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// A driver or platform call failed.
    /// </summary>
    [Serializable]
    public class DriverAccessException : Exception
    {
        public DriverAccessException(string message) : base(message)
        {
        }

        public DriverAccessException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Named system-wide mutexes that serialize hardware access across processes. Releasing one
    /// this thread does not hold does nothing.
    /// </summary>
    public static class WindowsMutex
    {
        private static readonly Dictionary<string, Mutex> mutexes = new Dictionary<string, Mutex>();

        public static void TakeMutex(string name)
        {
            Mutex mutex;
            lock (mutexes)
            {
                if (!mutexes.TryGetValue(name, out mutex))
                {
                    mutex = new Mutex(false, name);
                    mutexes[name] = mutex;
                }
            }

            mutex.WaitOne();
        }

        public static void ReleaseMutex(string name)
        {
            Mutex mutex;
            lock (mutexes)
            {
                mutexes.TryGetValue(name, out mutex);
            }

            try
            {
                mutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not held by this thread.
            }
        }
    }
}
