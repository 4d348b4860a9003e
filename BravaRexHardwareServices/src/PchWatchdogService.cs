/*
 * Wraps watchdog control in DeviceIoControl calls. Every status property issues its own status
 * call and deserializes a fresh WatchdogStatus, so reading two properties costs two driver calls
 * and may see two different moments. Start and StartAtBoot send the timeout as a 4-byte count of
 * whole seconds. The other commands send no input and expect no output.
 */
using System;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The PCH watchdog timer, through its driver: each query reads the driver's status, each
    /// command is one driver call, and a failed call throws DriverAccessException.
    /// </summary>
    public class PchWatchdogService : IWatchdogService
    {
        /// <summary>
        /// Function numbers passed through DriverHelpers.CreateCode to form each call's control
        /// code.
        /// </summary>
        private const uint StatusFunction = 0x800;
        private const uint ClearFunction = 0x801;
        private const uint PingFunction = 0x802;
        private const uint StartFunction = 0x803;
        private const uint StartAtBootFunction = 0x804;
        private const uint StopFunction = 0x805;

        private readonly IDriverWrapper driver;

        public PchWatchdogService(IDriverWrapper driver)
        {
            this.driver = driver;
        }

        public bool IsEnabled { get { return ReadStatus().Enabled != 0; } }
        public bool IsRunning { get { return ReadStatus().Running != 0; } }
        public bool IsPostSupportEnabled { get { return ReadStatus().PostSupportEnabled != 0; } }
        public bool Failed { get { return ReadStatus().Failed != 0; } }
        /// <summary>
        /// The driver's counts are taken as seconds.
        /// </summary>
        public TimeSpan CurrentCountdownTime { get { return TimeSpan.FromSeconds(ReadStatus().CountdownSeconds); } }
        public TimeSpan MaximumTimeoutPeriod { get { return TimeSpan.FromSeconds(ReadStatus().MaximumTimeoutSeconds); } }
        public TimeSpan MinimumTimeoutPeriod { get { return TimeSpan.FromSeconds(ReadStatus().MinimumTimeoutSeconds); } }
        public TimeSpan TimeoutResolution { get { return TimeSpan.FromSeconds(ReadStatus().ResolutionSeconds); } }

        public void Clear() { Call(ClearFunction, new byte[0]); }

        public void Ping() { Call(PingFunction, new byte[0]); }

        /// <summary>
        /// The cast drops fractions: a timeout of 90.7 s is sent as 90.
        /// </summary>
        public void Start(TimeSpan timeout) { Call(StartFunction, BitConverter.GetBytes((uint)timeout.TotalSeconds)); }

        public void StartAtBoot(TimeSpan timeout) { Call(StartAtBootFunction, BitConverter.GetBytes((uint)timeout.TotalSeconds)); }

        public void Stop() { Call(StopFunction, new byte[0]); }

        private WatchdogStatus ReadStatus()
        {
            // The output buffer is sized to one serialized WatchdogStatus, so the driver fills
            // exactly one status.
            return StructSerializer.RawDeserialize<WatchdogStatus>(Call(StatusFunction, new byte[0], StructSerializer.RawSerialize(new WatchdogStatus()).Length));
        }

        /// <summary>
        /// outputLength defaults to 0, giving commands an empty output buffer.
        /// </summary>
        private byte[] Call(uint function, byte[] input, int outputLength = 0)
        {
            byte[] output = new byte[outputLength];
            uint bytesReturned = 0;
            uint result;
            // Calls on one instance are serialized, so status reads and commands never overlap.
            lock (this)
            {
                result = driver.DeviceIoControl(DriverHelpers.CreateCode(function), input, (uint)input.Length, ref output, (uint)output.Length, ref bytesReturned, IntPtr.Zero);
            }

            // Any nonzero result counts as failure; the function number is logged in hex before
            // the throw.
            if (result != 0)
            {
                Log.LogError("Watchdog driver call 0x{0:X} failed with {1}", function, result);
                throw new DriverAccessException("Watchdog driver call failed");
            }

            return output;
        }
    }
}
