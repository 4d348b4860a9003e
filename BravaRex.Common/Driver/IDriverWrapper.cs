using System;
using System.ServiceModel;

namespace BravaRex.Common
{
    /// <summary>
    /// A kernel driver opened by this process, or served by another process over WCF. Both calls
    /// return 0 on success and the Windows error code otherwise.
    /// </summary>
    [ServiceContract]
    public interface IDriverWrapper
    {
        bool IsValid { [OperationContract] get; }

        /// <summary>
        /// Sends a control code with no input and returns the driver's 8-byte answer.
        /// </summary>
        [OperationContract(Name = "DeviceIoControlValue")]
        uint DeviceIoControl(uint ioControlCode, out long outValue);

        [OperationContract]
        uint DeviceIoControl(uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);
    }
}
