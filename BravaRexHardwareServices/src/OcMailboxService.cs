/*
 * Sends overclocking-mailbox read and write commands through the IPF service, either to one
 * default target or to a chosen set of cores. Public methods build an affinity map and hand it to
 * a private submit method. For reads the map goes from group number to affinity mask; for writes,
 * from group to mask to data. The submit method holds the named global mutex for the length of the
 * IPF call. The public methods then pick Data or CompletionCode out of the response entries. A
 * response whose IsSuccessful is false raises DriverAccessException, while a nonzero completion
 * code is only logged and still returned.
 */
using System;
using BravaRex.Common;
using System.Collections.Generic;
using System.Linq;

    namespace BravaRex.HardwareServices
    {
        public class OcMailboxService : IOcMailboxService, IDisposable
        {
            /// <summary>
            /// Set once in the constructor and used both for the mailbox calls and for turning core
            /// lists into affinity maps.
            /// </summary>
            private IIpfService _ipfService;

            public OcMailboxService(IIpfService ipfService)
            {
                _ipfService = ipfService;
            }

            /// <summary>
            /// Returns the Data of the first response entry. The submit helper logs a nonzero
            /// completion code, but the data is returned anyway. doRetries is passed unchanged to
            /// the IPF read.
            /// </summary>
            public uint ReadMailbox(byte command, byte param1, byte param2, bool doRetries = true)
            {

                var response = SubmitNonAffinitizedReadMailboxCommand(command, param1, param2, doRetries);
                return response.Response[0].Data;
            }

            public uint[] ReadMultiCoreMailbox(byte command, byte param1, byte param2, IEnumerable<int> cores)
            {
                // The result holds one value per response entry, in response order, so its length
                // comes from the response and not from the number of cores passed.
                var groupAffinities = _ipfService.ConvertCoresListToGroupAffinities(cores);
                var response = SubmitAffinitizedReadMailboxCommand(command, param1, param2, groupAffinities);
                if (response.IsSuccessful == false)
                {
                    throw new DriverAccessException("OC_MAILBOX multicore write did not complete successfully");
                }

                // Error completion codes in single entries are only logged, and those entries'
                // Data values are still returned.
                if (response.Response.Contains(x => x.CompletionCode != 0x0))
                {
                    Log.LogError("OC_MAILBOX multicore write did not complete successfully, one or more sets returned an error completion code");
                }
                uint[] returnSet = new uint[response.Response.Length];

                for (int i = 0; i < response.Response.Length; i++)
                {
                    returnSet[i] = response.Response[i].Data;
                }
                return returnSet;
            }

            /// <summary>
            /// Runs the same locked read as ReadMailbox but returns the first entry's completion
            /// code instead of its data, with 0 treated as success.
            /// </summary>
            public uint ReadMailboxForCompletionCode(byte command, byte param1, byte param2)
            {
                var response = SubmitNonAffinitizedReadMailboxCommand(command, param1, param2);
                return response.Response[0].CompletionCode;
            }

            /// <summary>
            /// Returns the completion code rather than data. The submit helper always logs the code
            /// at information level, and logs it again as an error when it is nonzero.
            /// </summary>
            public uint WriteMailbox(uint data, byte command, byte param1, byte param2)
            {
                var response = SubmitNonAffinitizedWriteMailboxCommand(command, param1, param2, data);
                return response.Response[0].CompletionCode;
            }

            public uint[] WriteMultiCoreMailbox(uint data, byte command, byte param1, byte param2, IEnumerable<int> cores)
            {
                // Every core's affinity entry carries the same data value, and the returned array
                // holds each response entry's completion code.
                var coresAffinities = _ipfService.ConvertCoresListToGroupAffinitiesWithData(cores, data);
                var response = SubmitAffinitizedWriteMailboxCommand(command, param1, param2, coresAffinities);

                if (response.IsSuccessful == false)
                {
                    throw new DriverAccessException("OC_MAILBOX multicore write did not complete successfully");
                }

                if (response.Response.Contains(x => x.CompletionCode != 0x0))
                {
                    Log.LogError("OC_MAILBOX multicore write did not complete successfully, one or more sets returned an error completion code");
                }

                uint[] returnSet = new uint[response.Response.Length];

                for (int i = 0; i < response.Response.Length; i++)
                {
                    returnSet[i] = response.Response[i].CompletionCode;
                }
                return returnSet;

            }

            #region IDisposable
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// When called from Dispose this releases the named mailbox mutex, and subclasses can
            /// override it to add their own cleanup.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    WindowsMutex.ReleaseMutex("Global\\Access_Intel_OC_Mailbox");
                }
            }
            #endregion IDisposable
            #region Private Methods

            private IpfOcMailboxResponse SubmitNonAffinitizedReadMailboxCommand(byte command, byte param1, byte param2, bool doRetries = true)
            {
                // Group 0 with affinity mask 0 is the single entry used for non-affinitized
                // commands, and the first response entry is the one callers read.
                var groupAffinities = new Dictionary<uint, ulong> { { 0, 0 } };
                var response = SubmitAffinitizedReadMailboxCommand(command, param1, param2, groupAffinities, doRetries);
                if (response.IsSuccessful == false)
                {
                    throw new DriverAccessException("OC_MAILBOX read did not complete successfully");
                }

                var completionCode = response.Response[0].CompletionCode;
                if (completionCode != 0x0)
                {
                    Log.LogError("OC_MAILBOX read did not complete successfully, Completion Code is 0x{0:X}", completionCode);
                }
                return response;
            }

            private IpfOcMailboxResponse SubmitAffinitizedReadMailboxCommand(byte command, byte param1, byte param2, Dictionary<uint, ulong> groupAffinityInfo, bool doRetries = true)
            {
                // Every submit method takes the same mutex name, so mailbox calls are serialized
                // with anything else that takes this named global mutex. The finally block
                // releases it even when the IPF call throws.
                WindowsMutex.TakeMutex("Global\\Access_Intel_OC_Mailbox");
                try
                {
                    return _ipfService.GetMailboxValue(command, param1, param2, groupAffinityInfo, doRetries);
                }
                finally
                {
                    WindowsMutex.ReleaseMutex("Global\\Access_Intel_OC_Mailbox");
                }
            }

            private IpfOcMailboxResponse SubmitNonAffinitizedWriteMailboxCommand(byte command, byte param1, byte param2, uint data)
            {
                // The write map nests per-mask data inside each group; here group 0 maps mask 0 to
                // the single data value.
                var groupData = new Dictionary<ulong, uint> { { 0, data } };
                var groupAffinities = new Dictionary<uint, Dictionary<ulong, uint>> { { 0, groupData } };

                var response =  SubmitAffinitizedWriteMailboxCommand(command, param1, param2, groupAffinities);
                if (response.IsSuccessful == false)
                {
                    throw new DriverAccessException("OC_MAILBOX write did not complete successfully");
                }
                
                var completionCode = response.Response[0].CompletionCode;
                Log.LogInformation("Write OC mailbox command returned completion code 0x{0:X}", completionCode);
                if (completionCode != 0x0)
                {
                    Log.LogError("OC_MAILBOX write did not complete successfully, Completion Code is 0x{0:X}", completionCode);
                }
                return response;
            }

            private IpfOcMailboxResponse SubmitAffinitizedWriteMailboxCommand(byte command, byte param1, byte param2, Dictionary<uint, Dictionary<ulong, uint>> groupAffinityDataInfo)
            {
                WindowsMutex.TakeMutex("Global\\Access_Intel_OC_Mailbox");
                try
                {
                    return _ipfService.SetMailboxValue(command, param1, param2, groupAffinityDataInfo);
                }
                finally
                {
                    WindowsMutex.ReleaseMutex("Global\\Access_Intel_OC_Mailbox");
                }
            }
            #endregion Private Methods
        }
    }
