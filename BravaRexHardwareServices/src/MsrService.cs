/*
 * Reads and writes model-specific registers and CPUID data through an IDriverWrapper. Each call
 * packs a request struct into bytes, sends it with a control code from DriverHelpers.CreateCode,
 * and unpacks the reply buffer. Driver calls run inside lock(this), so one instance handles one
 * request at a time, and all but the multi-core MSR read also hold SeSystemEnvironmentPrivilege
 * during the call. Core lists become two 64-bit affinity masks, which caps cores at 127, and two
 * private converters decode the driver's fixed-slot replies. Failures are logged and rethrown as
 * DriverAccessException, except where Version and ReadRawMsr report them otherwise.
 */
namespace BravaRex.HardwareServices
{
    using BravaRex.Common;
    using BravaRex.Common.Privileges;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Service for accessing MSRs via the Driver
    /// </summary>
    public class MsrService : IMsrService
    {
        /// <summary>
        /// Every driver request in this class goes through this wrapper, which is set once by the
        /// constructor.
        /// </summary>
        private IDriverWrapper iocBiosDriver;

        /// <summary>
        /// Cached version text that stays empty until a version query gets a zero return code;
        /// while it is empty, each get of Version asks the driver again.
        /// </summary>
        private string driverVersion;

        /// <summary>
        /// Takes the MsrDriverWrapper resolved from the IoC container as the driver.
        /// </summary>
        public MsrService() : this(IoC.Resolve<MsrDriverWrapper>())
        {
        }

        public MsrService(IDriverWrapper driver)
        {
            this.iocBiosDriver = driver;
            this.driverVersion = string.Empty;
        }

        /// <summary>
        /// This function returns a version of the kernel-mode driver.
        /// </summary>
        public string Version
        {
            get
            {
                // Checked once outside the lock and again inside it, so threads racing on first
                // use send only one query and later reads skip the lock entirely.
                if (string.IsNullOrEmpty(this.driverVersion))
                {
                    lock (this)
                    {
                        if (string.IsNullOrEmpty(this.driverVersion))
                        {
                            var code = DriverHelpers.CreateCode(0x801);
                            long readOutCode = 0;
                            long readCode = 0;
                                
                            try
                            {
                                readCode = this.iocBiosDriver.DeviceIoControl(
                                    code,
                                    out readOutCode);
                            }
                            catch (Exception ex)
                            {
                                // The exception is logged and not rethrown, so reading Version
                                // does not fail because of the driver call.
                                Log.LogError(ex.ToString() + "Exception occurred querying driver for version");
                            }

                            // Only a zero return code caches a version; any other code leaves
                            // driverVersion empty, so the next get retries the query.
                            if (readCode == 0)
                            {
                                this.driverVersion = string.Format("{0}.{1}.{2}.{3}",
                                    (readOutCode & 0xFF000000) >> 24,
                                    (readOutCode & 0xFF0000) >> 16,
                                    (readOutCode & 0xFF00) >> 8,
                                    (readOutCode & 0xFF));
                            }
                        }
                    }
                }

                return this.driverVersion;
            }
        }
        
        /// <summary>
        /// Read Cpu Info
        /// </summary>
        /// <param name="cpuInfoType">0x0000000 for vendorId; 0x0000001 for cpuId</param>
        /// <returns></returns>
        public List<uint> ReadCpuInfo(uint cpuInfoType)
        {
            // Passes subfunction 0, so this is ReadCpuInfoRetrieve for the function type alone.
            return this.ReadCpuInfoRetrieve(cpuInfoType, 0x0000000);
        }

        public List<uint> ReadCpuInfoRetrieve(uint cpuFunctionInfoType, uint cpuSubfunctionInfoType)
        {
            lock (this)
            {
                try
                {
                    using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        var code = DriverHelpers.CreateCode(0x90D);

                        CpuIdReadRetrieve cpuRead = new CpuIdReadRetrieve();
                        // Only the two request fields are set; the four result fields start at 0
                        // and are read back from the driver's reply.
                        cpuRead.FunctionInfoType = cpuFunctionInfoType;
                        cpuRead.SubfunctionInfoType = cpuSubfunctionInfoType;

                        byte[] input = StructSerializer.RawSerialize(cpuRead);
                        uint inputLength = (uint)input.Length;

                        // The output buffer is the serialized size of an empty CpuIdReadRetrieve,
                        // so the reply is decoded with the same layout as the request.
                        byte[] output = StructSerializer.RawSerialize(new CpuIdReadRetrieve());
                        uint outputLength = (uint)output.Length;

                        uint bytesReturned = 0;
                        IntPtr overlapped = IntPtr.Zero;

                        var readCode = this.iocBiosDriver.DeviceIoControl(
                            code,
                            input,
                            inputLength,
                            ref output,
                            outputLength,
                            ref bytesReturned,
                            overlapped);

                        if (readCode != 0)
                        {
                            Log.LogError("Non success returned from driver when attempting to ReadCpuInfoRetrieve");
                            // This exception is caught by the catch below and wrapped in a second
                            // DriverAccessException before it reaches the caller.
                            throw new DriverAccessException("Driver query failed for cpu info");
                        }

                        cpuRead = StructSerializer.RawDeserialize<CpuIdReadRetrieve>(output);

                        var data = new List<uint>();
                        // bytesReturned decides how many 4-byte registers are returned, in order.
                        // A value of 0 gives an empty list, 8 gives CpuInfo0 and CpuInfo1, and 16
                        // or more gives all four.
                        if (bytesReturned != 0)
                        {
                            data.Add(cpuRead.CpuInfo0);
                        }

                        if (bytesReturned > 0x4)
                        {
                            data.Add(cpuRead.CpuInfo1);
                        }

                        if (bytesReturned > 0x8)
                        {
                            data.Add(cpuRead.CpuInfo2);
                        }

                        if (bytesReturned > 0xc)
                        {
                            data.Add(cpuRead.CpuInfo3);
                        }

                        return data;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.ToString() + "Exception occurred query ReadCpuInfoRetrieve from driver");
                    // Every failure reaches the caller as DriverAccessException with the original
                    // exception as inner exception. This includes the non-zero driver code and any
                    // serialization error.
                    throw new DriverAccessException("Fatal exception occurred querying ReadCpuInfoRetrieve from drvier", ex);
                }
            }
        }

        /// <summary>
        /// Returns four CPUID registers per core for the given info type and parameter, keyed by
        /// core number. Only cores whose bit is set in the reply's masks get an entry.
        /// </summary>
        public Dictionary<int, CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int infoType, int infoParam)
        {
            lock (this)
            {
                try
                {
                    using (var priv = Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        var code = DriverHelpers.CreateCode(0x912);
                        uint bytesReturned = 0;

                        // convert cores into affinities
                        var affinities = ConvertCoresListToGroupAffinities(cores);

                        CpuPerCoreIdRead cpuRead = new CpuPerCoreIdRead();
                        cpuRead.Affinity = affinities;
                        cpuRead.InfoType = infoType;
                        cpuRead.InfoParam = infoParam;

                        var input = StructSerializer.RawSerialize(cpuRead);

                        // The 2064 bytes are 16 bytes for the two affinity masks plus 128 records
                        // of 16 bytes, one fixed record for each possible core.
                        byte[] output = new byte[2064];

                        var readCode = this.iocBiosDriver.DeviceIoControl(
                            code,
                            input,
                            Convert.ToUInt32(input.Length),
                            ref output,
                            Convert.ToUInt32(output.Length),
                            ref bytesReturned,
                            IntPtr.Zero);

                        if (readCode != 0)
                        {
                            Log.LogError("Read Per Core CPU Id query to driver failed");
                            throw new DriverAccessException("Per Core CPU Id Query Failed");
                        }

                        // The converter takes the list of answered cores from the masks in the
                        // reply, not from the request.
                        var data = ConvertPerCoreCpuInfoOutput(output);

                        return data;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.ToString() + "Exception occurred reading per core CPU info");
                    throw new DriverAccessException("Per Core CPU Info Query Failure", ex);
                }
            }
        }

        /// <summary>
        /// For each core c, sets bit c % 64 of mask c / 64; core 70 sets bit 6 of s[1]. Duplicates
        /// leave the bit set once, and an empty list gives two zero masks. Core 128 or higher
        /// throws ArgumentException, which each caller's catch turns into DriverAccessException.
        /// </summary>
        private static ulong[] ConvertCoresListToGroupAffinities(IEnumerable<int> cores)
        {
            var s = new ulong[2];
            int g;
            foreach (var c in cores)
            {
                g = c / 64;
                if (g >= 2)
                {
                    throw new ArgumentException(string.Format("Attempted to affinitize to core {0}, which is greater than our capacity.", c));
                }

                s[g] |= 1UL << c % 64;
            }

            return s;
        }

        /// <summary>
        /// Probes the address with a real read and discards the value. It returns false if the
        /// driver code is non-zero or if the read throws, because ReadRawMsr wraps every exception
        /// as DriverAccessException.
        /// </summary>
        public bool IsMsrAddressValid(ulong address)
        {
            bool isValid = true;
            try
            {
                this.ReadRawMsr(address, out isValid);
            }
            catch (DriverAccessException e)
            {
                isValid = false;
                Log.LogImportant("DriverAccessException occurred while checking if MSR is valid. This MSR is not valid on this platform: " + e);
            }

            return isValid;
        }

        /// <summary>
        /// Unlike the other driver calls here, a non-zero driver code does not throw. It sets
        /// isValid to false, and the method still returns whatever the output buffer then holds.
        /// </summary>
        public ulong ReadRawMsr(ulong address, out bool isValid)
        {
            lock (this)
            {
                isValid = true;

                try
                {
                    using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        var code = DriverHelpers.CreateCode(0x908);

                        var msrRead = new MsrRead();
                        msrRead.MsrByteRead = 0;
                        // Only the low 32 bits of address are sent, because the cast drops the
                        // higher bits.
                        msrRead.RegisterId = (uint)address;

                        byte[] input = StructSerializer.RawSerialize(msrRead);
                        uint inputLength = (uint)input.Length;

                        MsrReadOutput msrReadOutput = new MsrReadOutput();
                        byte[] output = StructSerializer.RawSerialize(msrReadOutput);
                        uint outputLength = (uint)output.Length;

                        uint bytesReturned = 0;
                        IntPtr overlapped = IntPtr.Zero;

                        var readCode = this.iocBiosDriver.DeviceIoControl(
                            code,
                            input,
                            inputLength,
                            ref output,
                            outputLength,
                            ref bytesReturned,
                            overlapped);

                        if (readCode != 0)
                        {
                            Log.LogError("Read MSR query to driver failed for address: " + address.ToString());
                            isValid = false;
                        }

                        msrReadOutput = StructSerializer.RawDeserialize<MsrReadOutput>(output);

                        return msrReadOutput.MsrByteResult;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.ToString() + "Exception occurred reading raw msr: " + address.ToString());
                    throw new DriverAccessException("MSR Query Failure", ex);
                }
            }
        }

        public uint WriteRawMsr(ulong address, ulong value)
        {
            lock (this)
            {
                // The write is logged before the call, so the attempted write appears in the log
                // even if it fails.
                Log.LogInformation(string.Format("Writing MSR 0x{0:X} to value 0x{1:X}", address, value));
                try
                {
                    using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        var code = DriverHelpers.CreateCode(0x90C);

                        var msrWrite = new MsrWrite();
                        msrWrite.RegisterId = (uint)address;
                        msrWrite.MsrByteWrite = value;
                        byte[] input = StructSerializer.RawSerialize(msrWrite);

                        uint writeOutput = 0;
                        // The output buffer is sized from a serialized uint; the driver's uint
                        // reply is deserialized and returned as it is.
                        byte[] output = StructSerializer.RawSerialize(writeOutput);
                        uint outputLength = (uint)output.Length;

                        uint bytesReturned = 0;
                        IntPtr overlapped = IntPtr.Zero;

                        var writeCode = this.iocBiosDriver.DeviceIoControl(
                            code,
                            input,
                            Convert.ToUInt32(input.Length),
                            ref output,
                            outputLength,
                            ref bytesReturned,
                            overlapped);

                        if (writeCode != 0)
                        {
                            Log.LogError("Write MSR query to driver failed for address: " + address.ToString() + " and value: " + value.ToString());
                            throw new DriverAccessException(string.Format("MSR Query Failed {0}", writeCode));
                        }

                        writeOutput = StructSerializer.RawDeserialize<uint>(output);

                        return writeOutput;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.ToString() + "Exception occurred writing raw msr: " + address.ToString() + " with value: " + value.ToString());
                    throw new DriverAccessException("MSR Query Failure", ex);
                }
            }
        }

        public MsrCoreReadOutput ReadRawMultiCoreMsr(uint msr, IEnumerable<int> cores)
        {
            lock (this)
            {
                try
                {
                    // Unlike the other driver calls here, no privilege is elevated for this read.
                    var code = DriverHelpers.CreateCode(0x911);
                    uint bytesReturned = 0;
                    // The 1056 bytes are a 32-byte header (milliseconds, cycles and two affinity
                    // masks) plus 128 slots of 8 bytes, one per possible core, matching what
                    // ConvertMultiCoreOutput reads.
                    var output = new byte[1056];
                    var msrCoreRead = new MsrCoreRead();

                    msrCoreRead.Msr = msr;

                    msrCoreRead.GroupAffinities = ConvertCoresListToGroupAffinities(cores);

                    byte[] input = StructSerializer.RawSerialize(msrCoreRead);

                    var readCode = this.iocBiosDriver.DeviceIoControl(
                        code,
                        input,
                        Convert.ToUInt32(input.Length),
                        ref output,
                        Convert.ToUInt32(output.Length),
                        ref bytesReturned,
                        IntPtr.Zero);

                    if (readCode != 0)
                    {
                        Log.LogError(string.Format("Read Multi Core MSR query to driver failed for msr {0}", msr));
                        throw new DriverAccessException("Multi Core MSR Query Failed");
                    }

                    return ConvertMultiCoreOutput(output);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.ToString() + "Exception occurred reading multi core msrs");
                    throw new DriverAccessException("Multi Core MSR Query Failure", ex);
                }
            }
        }

        /// <summary>
        /// Sends the address, the core masks, and the AND and OR masks in one request. It returns
        /// the driver's uint reply, and a non-zero driver code ends as DriverAccessException.
        /// </summary>
        public uint WriteRawMultiCoreMsr(uint address, IEnumerable<int> cores, ulong andMask, ulong dataOrMask)
        {
            lock (this)
            {
                try
                {
                    using (Privilege.ElevatePrivileges(new[] { "SeSystemEnvironmentPrivilege" }))
                    {
                        var code = DriverHelpers.CreateCode(0x910);

                        // convert cores into affinities
                        var affinities = ConvertCoresListToGroupAffinities(cores);

                        var msrCoreWrite = new MsrMultiCoreWrite();
                        msrCoreWrite.Address = address;
                        msrCoreWrite.GroupAffinities = affinities;
                        msrCoreWrite.AndMask = andMask;
                        msrCoreWrite.OrMask = dataOrMask;

                        byte[] input = StructSerializer.RawSerialize(msrCoreWrite);
                        uint inputLength = (uint)input.Length;

                        uint bytesReturned = 0;

                        uint writeOutput = 0;

                        byte[] outputData = StructSerializer.RawSerialize(writeOutput);
                        uint growOutputLength = (uint)outputData.Length;

                        var writeCode = this.iocBiosDriver.DeviceIoControl(
                            code,
                            input,
                            inputLength,
                            ref outputData,
                            growOutputLength,
                            ref bytesReturned,
                            IntPtr.Zero);

                        if (writeCode != 0)
                        {
                            Log.LogError("Write Multi Core MSR query to driver failed for address: " + address.ToString("X"));
                            throw new DriverAccessException("MSR Multi Core Query Failed");
                        }

                        writeOutput = StructSerializer.RawDeserialize<uint>(outputData);

                        return writeOutput;
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(ex.ToString() + "Exception occurred writing to multiple cores for raw msr: " + address.ToString());
                    throw new DriverAccessException("MSR Multi Core Query Failure", ex);
                }
            }
        }

        /// <summary>
        /// Reply layout: bytes 0–7 hold milliseconds since reboot, 8–15 cycles since reboot, and
        /// 16–31 the two affinity masks; from byte 32 comes one 8-byte slot per core. Only cores
        /// whose bit is set in the reply's masks are stored in PerCoreMsrData, at index a * 64 + c,
        /// and other entries keep their default.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        private static MsrCoreReadOutput ConvertMultiCoreOutput(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");

            var affinities = new ulong[2];
            var output = new MsrCoreReadOutput();
            var length = data.Length;
            output.MsSinceLastReboot = BitConverter.ToUInt64(data, 0);
            output.CyclesSinceLastReboot = BitConverter.ToUInt64(data, 8);

            for (int a = 0; a < 2; ++a)
            {
                affinities[a] = BitConverter.ToUInt64(data, 16 + a * 8);
            }

            var offset = 32;
            for (int a = 0; a < 2; ++a)
            {
                for (int c = 0; c < 64; ++c)
                {
                    if (((affinities[a] >> c) & 1) == 1)
                    {
                        // Slots are fixed per core, so core 65 is read from 32 + 65 * 8 = 552.
                        var cur = offset + (a * 64 + c) * 8;
                        // With the 1056-byte buffer, the last slot (core 127) starts at 32 + 127 *
                        // 8 = 1048 and ends exactly at the buffer's end.
                        Contract.Assert(cur < length, "Current offset must be within the data's boundaries");
                        var msrOutput = BitConverter.ToUInt64(data, cur);
                        output.PerCoreMsrData[c + a * 64] = msrOutput;
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Reply layout: two 8-byte affinity masks, then 128 fixed records of 16 bytes, each
        /// holding four 32-bit CPUID registers. Cores whose bit is clear add no entry, but their 16
        /// bytes are still skipped, so later records stay aligned.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Assertion covers this.")]
        private static Dictionary<int, CpuPerCoreInfo> ConvertPerCoreCpuInfoOutput(byte[] data)
        {
            Contract.Assert(data != null, "Provided data array must not be null");
            var cores = new Dictionary<int, CpuPerCoreInfo>();
            var dataLength = data.Length;
            var counter = 0;
            for (int a = 0; a < 2; ++a)
            {
                // The mask for group a sits at byte a * 8, ahead of all records.
                ulong affinity = BitConverter.ToUInt64(data, a * 8);
                
                // Group 1 starts after group 0's 64 records.
                var currentOffset = 16 + a * 64 * 16;
                for (int c = 0; c < 64; ++c)
                {
                    if (((affinity >> c) & 1) == 1)
                    {
                        var info = new CpuPerCoreInfo();
                        // Example: group 1, bit 2 is core 66, read from bytes 16 + 1024 + 2 * 16 =
                        // 1072 to 1087 of the 2064-byte buffer.
                        Contract.Assert((currentOffset + 16) <= dataLength, "Current offset must be within the data's boundaries");

                        info.CpuInfo0 = BitConverter.ToInt32(data, currentOffset);
                        currentOffset += 4;
                        info.CpuInfo1 = BitConverter.ToInt32(data, currentOffset);
                        currentOffset += 4;
                        info.CpuInfo2 = BitConverter.ToInt32(data, currentOffset);
                        currentOffset += 4;
                        info.CpuInfo3 = BitConverter.ToInt32(data, currentOffset);
                        currentOffset += 4;
                        cores[counter] = info;
                    }
                    else
                    {
                        currentOffset += 16;
                    }

                    // counter advances for every bit, set or not, so it reaches 64 after group 0
                    // and group 1 keys run from 64 to 127.
                    ++counter;
                }
            }

            return cores;
        }
    }
}
