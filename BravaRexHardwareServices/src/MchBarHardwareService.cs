/*
 * Reads and writes memory-controller BAR offsets by sending IOCTL requests through an injected
 * driver wrapper. Each call raises SeSystemEnvironmentPrivilege for the duration of the request
 * and serializes a request struct into an input buffer. It then reads the first four bytes of the
 * output buffer as the result. A nonzero DeviceIoControl result, and any other exception, is
 * logged and surfaced as DriverAccessException. Writes are serialized per instance by a lock, but
 * reads are not.
 */
using System;
using BravaRex.Common;
using Privileges = BravaRex.Common.Privileges;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// MchBar hardware service readdata/writedata
    /// </summary>
    public class MchBarHardwareService : IMchBarService
    {
        /// <summary>
        /// Function numbers that DriverHelpers.CreateCode turns into full control codes.
        /// </summary>
        private const uint ReadMchbarOffsetIOCTL = 2324;
        private const uint WriteMchbarOffsetIOCTL = 2325;

        /// <summary>
        /// Set once in the constructor and shared by reads and writes.
        /// </summary>
        private IDriverWrapper biosDriver;

        /// <summary>
        /// Creates new HW service with an IoC-resolved Driver
        /// </summary>
        public MchBarHardwareService() : this(IoC.Resolve<IDriverWrapper>()) { }

        /// <summary>
        /// Create with explictly defined IDriver
        /// </summary>
        /// <param name="driver"></param>
        public MchBarHardwareService(IDriverWrapper driver)
        {
            // The parameterless constructor relies on the IoC container to supply a non-null
            // driver.
            Contract.Assert(driver != null, "biosdriver must not be null.");

            this.biosDriver = driver;
        }

        /// <summary>
        /// Read MchBar Offset driver call
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="dataWidthInBytes"></param>
        /// <returns></returns>
        public uint ReadMchBarOffset(MchBarOffset offset, uint dataWidthInBytes)
        {
            try
            {
                string[] elevatedPrivs = { "SeSystemEnvironmentPrivilege" };
                // Elevation is scoped to this using block, which disposes it once the call returns
                // or throws.
                using (var elevate = Privileges.Privilege.ElevatePrivileges(elevatedPrivs))
                {
                    uint controlCode = DriverHelpers.CreateCode(ReadMchbarOffsetIOCTL);

                    MchbarOffsetRead mchbarstruct = new MchbarOffsetRead();
                    mchbarstruct.Offset = offset;

                    // Widths below UInt32.MaxValue >> 3 (536870911) keep the multiplication by
                    // eight within a uint, and checked turns any overflow into an
                    // OverflowException, which the catch below wraps.
                    Contract.Assert((dataWidthInBytes < (UInt32.MaxValue >> 3)), "DataWidthInBytes should not cause an integer overflow when converted to bit size");
                    // ReadLength is a bit count, so a 4-byte read sends 32.
                    mchbarstruct.ReadLength =  checked(dataWidthInBytes * 8);

                    byte[] inBuff = StructSerializer.RawSerialize(mchbarstruct);

                    uint returned = 0;
                    uint outData = 0;

                    // The output buffer is sized by ReadLength, for example 32 bytes for a 4-byte
                    // read, though only the first four bytes are deserialized.
                    byte[] outBuff = new byte[mchbarstruct.ReadLength];

                    var result = biosDriver.DeviceIoControl(controlCode, inBuff,
                                                       (UInt32)inBuff.Length, ref outBuff,
                                                       (UInt32)outBuff.Length, ref returned,
                                                       IntPtr.Zero);
                    // Any nonzero return counts as failure, and the exception thrown here is
                    // caught below and wrapped again.
                    if (result != 0)
                    {
                        Log.LogError("Read MCHBAR offset query to driver failed for offset: " + offset.ToString());
                        throw new DriverAccessException("MCHBAR offset read query failed.");
                    }
                    outData = StructSerializer.RawDeserialize<uint>(outBuff, 0);
                    return outData;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString() + "Exception occurred reading from MCHBAR offset: " + offset.ToString() + " and datawidth: " + dataWidthInBytes.ToString());
                throw new DriverAccessException("Read from MCHBAR offset failure", e);
            }
        }

        /// <summary>
        /// Write Mchbar Offset driver call
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="value"></param>
        /// <param name="dataWidthInBytes"></param>
        /// <returns></returns>
        public uint WriteMchBarOffset(MchBarOffset offset, uint value, uint dataWidthInBytes)
        {
            // Locking on the instance keeps concurrent writes from interleaving their privilege
            // elevation and driver calls.
            lock (this)
            {
                Log.LogInformation($"MCH-BAR-WRITE - {offset} - Value: {value:X4} - Width: {dataWidthInBytes}");
                try
                {
                    string[] elevatedPrivs = { "SeSystemEnvironmentPrivilege" };
                    using (var elevate = Privileges.Privilege.ElevatePrivileges(elevatedPrivs))
                    {
                        uint controlCode = DriverHelpers.CreateCode(WriteMchbarOffsetIOCTL);
                        uint outData = 0;
                        uint returned = 0;

                        MchbarOffsetWrite mchbarstruct = new MchbarOffsetWrite();
                        mchbarstruct.Offset = offset;
                        // Unlike the read path, the length is passed in bytes, unconverted.
                        mchbarstruct.WriteLength = dataWidthInBytes;
                        mchbarstruct.WriteData = value;

                        byte[] inBuff = StructSerializer.RawSerialize(mchbarstruct);
                        // A four-byte zeroed buffer receives the driver's reply.
                        byte[] outBuff = BitConverter.GetBytes(outData);

                        var result = biosDriver.DeviceIoControl(controlCode, inBuff,
                                                 (UInt32) inBuff.Length, ref outBuff,
                                                 (UInt32) outBuff.Length, ref returned,
                                                 IntPtr.Zero);
                        if (result != 0)
                        {
                            Log.LogError($"MCHBAR Offset Write Failed: Offset = {offset}, Value = {value:X8}, DataWidth = {dataWidthInBytes}, Result = {result}");
                            throw new DriverAccessException("MCHBAR offset write query failed.");
                        }
                        outData = StructSerializer.RawDeserialize<uint>(outBuff, 0);
                        return outData;
                    }
                }
                catch (Exception e)
                {
                    // Every failure, including the DriverAccessException above, is rewrapped so
                    // the caller sees the original as InnerException.
                    Log.LogError(e.ToString() + "Exception occurred writing to MCHBAR offset: " + offset.ToString() + " with value: " + value.ToString() + " and datawidth: " + dataWidthInBytes.ToString());
                    throw new DriverAccessException("Write to MCHBAR offset failure", e);
                }
            }
        }
    }
}
