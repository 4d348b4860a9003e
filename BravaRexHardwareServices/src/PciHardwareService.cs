/*
 * Reads and writes PCI configuration data by sending device I/O control requests to a driver
 * wrapper, which by default is resolved from the IoC container. Each call elevates
 * SeSystemEnvironmentPrivilege for the request and treats a nonzero driver return as failure.
 * Every failure is logged and reported as a DriverAccessException.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using BravaRex.Common;
using BravaRex.Common.Privileges;


namespace BravaRex.HardwareServices
{
    public class PciHardwareService : IPciHardwareService
    {
        private IDriverWrapper biosDriver;
        public PciHardwareService() : this(IoC.Resolve<IDriverWrapper>()) { }

        public PciHardwareService(IDriverWrapper driver)
        {
            // A null driver fails the contract check here instead of at the first read or write.
            Contract.Assert(driver != null, "biosdriver must not be null.");
            biosDriver = driver;
        }

        public ulong ReadPciData(PciAddress address)
        {
            try
            {
                String[] priveleges = {"SeSystemEnvironmentPrivilege"};
                using (Privilege.ElevatePrivileges(priveleges))
                {
                    uint controlCode = DriverHelpers.CreateCode(2323u);
                    // The address goes to the driver as a 4-byte value, and an 8-byte output
                    // buffer receives the result, which is deserialized as a ulong.
                    byte[] inBuffer = BitConverter.GetBytes((uint)(int)address);
                    uint inBufferSize = (uint)inBuffer.Length;
                    uint unusedBytes = 0;
                    ulong ulNumber = 0;
                    byte[] outBuffer = new byte[8];

                    long ret = (long)biosDriver.DeviceIoControl(controlCode, inBuffer, inBufferSize, ref outBuffer, (uint)outBuffer.Length, ref unusedBytes, IntPtr.Zero);

                    if (ret != 0)
                    {
                        Log.LogError("Read PCI query to driver failed for {0}", address);
                        throw new DriverAccessException("PCI read query failed.");
                    }
                    ulNumber = StructSerializer.RawDeserialize<ulong>(outBuffer, 0);

                    return ulNumber;
                }
            }
            catch (Exception xpt)
            {
                // Any exception from elevation, the driver call or the check above is logged with
                // the address and rethrown wrapped. Callers therefore always get a
                // DriverAccessException with the cause as its inner exception.
                Log.LogError(xpt.ToString() + String.Format("Exception occurred reading from PCI {0}", address));
                throw new DriverAccessException("Read from PCI address space failure", xpt);
            }
        }

        /* Write to address in PCI space*/
        public uint WritePciData(PciAddress address, ulong value)
        {
            // Writes on one instance run one at a time under a lock on the instance, while reads
            // take no lock.
            lock (this)
            {
                try
                {
                    String[] priveleges = { "SeSystemEnvironmentPrivilege" };
                    Log.LogInformation("About to elevate privileges prior to PCI Write");
                    using (Privilege.ElevatePrivileges(priveleges))
                    {
                        uint controlCode = DriverHelpers.CreateCode(2326u);
                        // The address and value are packed into a PciWrite struct and serialized
                        // raw. A 4-byte buffer receives the uint the driver returns, and that uint
                        // becomes the method's result.
                        PciWrite pciWrite = new PciWrite() { Address = address, WriteValue = value };
                        byte[] inBuffer = StructSerializer.RawSerialize(pciWrite);
                        uint unusedBytes = 0;

                        uint readValue = 0;
                        byte[] outBuffer = BitConverter.GetBytes(readValue);

                        long ret = (long)biosDriver.DeviceIoControl(controlCode, inBuffer, (uint)inBuffer.Length, ref outBuffer, (uint)outBuffer.Length, ref unusedBytes, IntPtr.Zero);

                        if (ret != 0)
                        {
                            Log.LogError("Write PCI query to driver failed for {0} with value {1}", address, value);
                            throw new DriverAccessException("PCI write query failed.");
                        }

                        readValue = StructSerializer.RawDeserialize<uint>(outBuffer, 0);

                        return readValue;
                    }
                }
                catch (Exception xpt)
                {
                    Log.LogError(xpt.ToString() + String.Format("Exception occurred writing to PCI {0} with value {1}", address, value));
                    throw new DriverAccessException("Write to PCI address space failure", xpt);
                }
            }
        }
    }
}
