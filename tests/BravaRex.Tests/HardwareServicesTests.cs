/*
 * Checks the hardware services against the simulated platform. Every IpfService comes from
 * Connect, whose Injection status decides whether the framework connects; the mailbox and SPD
 * services are then built over that IpfService. The SPD test builds new SpdService instances over
 * one IpfService, so a profile written through one instance is read back by the next. Initialize
 * is called before Slots or XmpSlots are read. The MSR test needs no framework: it runs over a
 * driver that fills every core's slot.
 */
using System;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;
using Newtonsoft.Json.Linq;
using Xunit;
using Xmp = BravaRex.Common.ControlIdHelper.XmpControls;

namespace BravaRex.Tests
{
    /// <summary>
    /// The hardware services over the platform framework stand-in (stubs/Ipf) and the simulated
    /// platform it describes: 16 cores, one DDR5 module whose XMP profile is DDR5-6000 36-36-36-76
    /// at 1.35 V.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class HardwareServicesTests
    {
        /// <summary>
        /// Reports the fixed status it was built with, and role activation does nothing, so Status
        /// is the only input the connection tests vary.
        /// </summary>
        private class Injection : IIpfRegistryInjection
        {
            public Injection(IpfRegistryInjectionStatus status) { Status = status; }
            public IpfRegistryInjectionStatus Status { get; }
            public void ActivateXTURoleInIPF(int retries, int retryInterval) { }
        }

        /// <summary>
        /// Answers a multi-core MSR read in the driver's layout: the cores' group masks at byte 16,
        /// then one 8-byte slot per core from byte 32, core k holding 1000 + k.
        /// </summary>
        private class MultiCoreMsrDriver : IDriverWrapper
        {
            public bool IsValid => true;

            public uint DeviceIoControl(uint ioControlCode, out long outValue)
            {
                outValue = 0;
                return 0;
            }

            /// <summary>
            /// Needs inBuffer of at least 16 bytes and outBuffer of at least 32 + 8 × 128 = 1056
            /// bytes, or the copies throw.
            /// </summary>
            public uint DeviceIoControl(uint ioControlCode, byte[] inBuffer, uint inBufferSize, ref byte[] outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped)
            {
                Array.Copy(inBuffer, 0, outBuffer, 16, 16);
                // Fills all 128 slots, whatever cores were asked for. For example, core 65 lands
                // at byte 32 + 8 × 65 = 552 and holds 1065.
                for (int core = 0; core < 128; core++)
                {
                    BitConverter.GetBytes(1000UL + (ulong)core).CopyTo(outBuffer, 32 + 8 * core);
                }

                return 0;
            }
        }

        /// <summary>
        /// Builds a fresh IpfService over a new RegistryAbstraction on each call. The default
        /// Success status gives a connected service.
        /// </summary>
        private static IpfService Connect(IpfRegistryInjectionStatus status = IpfRegistryInjectionStatus.Success)
        {
            return new IpfService(new RegistryAbstraction(), new Injection(status));
        }

        /// <summary>
        /// Single throws unless there is exactly one XMP slot and exactly one profile with this
        /// index.
        /// </summary>
        private static IXmpProfile Profile(SpdService spd, uint index)
        {
            return spd.XmpSlots.Single().XmpProfiles.Single(p => p.Index == index);
        }

        /// <summary>
        /// Fails the test when the profile has no value for the control, instead of returning 0.
        /// </summary>
        private static decimal Value(IXmpProfile profile, Xmp control)
        {
            Assert.True(profile.TryGetValue(control, out decimal value));
            return value;
        }

        [Fact]
        public void IpfServiceReadsThePlatform()
        {
            IpfService ipf = Connect();

            Assert.Equal(IpfConnectionStatus.IPF_CONNECTION_OK, ipf.IpfStatus);
            Assert.Equal(16u, ipf.CoreCount);
            Assert.Equal("1.4.0.12", ipf.ProviderVersion);
            Assert.Equal("Simulated Desktop Processor 8P+8E @ 3.40GHz", ipf.GetStringValue("Platform.SOC.Info.BrandString"));
        }

        [Theory]
        [InlineData(IpfRegistryInjectionStatus.RequiresReboot, IpfConnectionStatus.IPF_REQUIRES_REBOOT)]
        [InlineData(IpfRegistryInjectionStatus.Failed, IpfConnectionStatus.IPF_NOT_RUNNING)]
        public void IpfServiceStaysDisconnectedUntilItsRoleIsActive(IpfRegistryInjectionStatus injection, IpfConnectionStatus expected)
        {
            IpfService ipf = Connect(injection);

            Assert.Equal(expected, ipf.IpfStatus);
            // When the role is not active, the service reports no cores at all.
            Assert.Equal(0u, ipf.CoreCount);
        }

        [Fact]
        public void OcMailboxReadsBackWhatWasWritten()
        {
            OcMailboxService mailbox = new OcMailboxService(Connect());

            // A return of 0 is the success completion code. The value written with command 0x11 is
            // then read back with 0x10.
            Assert.Equal(0u, mailbox.WriteMailbox(0x1F4, 0x11, 1, 0));
            Assert.Equal(0x1F4u, mailbox.ReadMailbox(0x10, 1, 0));
            // The multi-core write returns one completion code per core, 16 zeros here. Core 2 is
            // not in that write, so it still reads the 0x1F4 from the single-core write.
            Assert.Equal(new uint[16], mailbox.WriteMultiCoreMailbox(0x2A, 0x11, 1, 0, new[] { 3, 9 }));
            uint[] perCore = mailbox.ReadMultiCoreMailbox(0x10, 1, 0, new[] { 2, 3, 9 });
            Assert.Equal(new uint[] { 0x1F4, 0x2A, 0x2A }, new[] { perCore[2], perCore[3], perCore[9] });
        }

        [Fact]
        public void OcMailboxReturnsTheCompletionCodeOfARejectedCommand()
        {
            OcMailboxService mailbox = new OcMailboxService(Connect());

            // Command 0x33 is refused, and its completion code comes back as the result rather
            // than being thrown.
            Assert.Equal((uint)MailboxCompletionCode.UnrecognizedCommand, mailbox.WriteMailbox(1, 0x33, 0, 0));
            Assert.Equal((uint)MailboxCompletionCode.UnrecognizedCommand, mailbox.ReadMailboxForCompletionCode(0x32, 0, 0));
        }

        [Fact]
        public void SpdServiceDecodesTheXmpProfileOfADdr5Module()
        {
            SpdService spd = new SpdService(Connect());
            spd.Initialize();

            ISPDSlot slot = spd.Slots.Single();
            Assert.Equal(DRAMType.DDR5, slot.DRAMType);
            Assert.Equal("SIM5-6000C36-16G", slot.PartNumber.Trim());
            IXmpProfile profile = Profile(spd, 0);
            // Two transfers per clock give 2,000,000 / 333 = 6006.006 MT/s, hence 6006 and not
            // 6000.
            Assert.Equal(6006m, Value(profile, Xmp.FrequencyMT)); // 333 ps cycle time
            Assert.Equal(36m, Value(profile, Xmp.TimingCL));
            Assert.Equal(36m, Value(profile, Xmp.TimingtRCD));
            Assert.Equal(76m, Value(profile, Xmp.TimingtRAS));
            // 38 ns / 0.333 ns ≈ 114.1, truncated to 114 cycles.
            Assert.Equal(114m, Value(profile, Xmp.TimingtRCmin)); // 38 ns
            Assert.Equal(1.35m, Value(profile, Xmp.VoltageVDD));
        }

        [Fact]
        public void SpdServiceReadsBackAnEditedProfileAndRejectsABadCrc()
        {
            IpfService ipf = Connect();
            SpdService spd = new SpdService(ipf);
            spd.Initialize();
            IXmpProfile user = Profile(spd, 3);
            Assert.True(user.SetValue(Xmp.FrequencyMT, 6000));
            Assert.True(user.SetValue(Xmp.TimingCL, 30));
            Assert.True(user.SetValue(Xmp.TimingtRCmin, 120));
            Assert.True(user.SetValue(Xmp.VoltageVDD, 1.25m));
            Assert.True(user.WriteXMPProfile());

            SpdService reread = new SpdService(ipf);
            reread.Initialize();
            IXmpProfile written = Profile(reread, 3);
            // 6000 comes back as 6006 because the frequency is kept as a 333 ps cycle time. The
            // other three values survive the round trip unchanged.
            Assert.Equal(new[] { 6006m, 30m, 120m, 1.25m }, new[] { Xmp.FrequencyMT, Xmp.TimingCL, Xmp.TimingtRCmin, Xmp.VoltageVDD }.Select(c => Value(written, c)));

            // A block of zeros except byte 1 is written over profile 4 of slot 0. After that, the
            // reread keeps the slot but lists no XMP profiles at all, not just the damaged one.
            byte[] corrupt = new byte[64];
            corrupt[1] = 0x27;
            Assert.True(spd.WriteXmp(0, 4, corrupt));
            SpdService rejected = new SpdService(ipf);
            rejected.Initialize();
            Assert.Single(rejected.Slots);
            Assert.Empty(rejected.XmpSlots.Single().XmpProfiles);
        }

        [Fact]
        public void MsrServiceReadsEachCoresSlotInBothGroups()
        {
            // Cores 1 and 65 lie in different 64-core groups, so the read has to reach both halves
            // of the driver's reply.
            MsrCoreReadOutput read = new MsrService(new MultiCoreMsrDriver()).ReadRawMultiCoreMsr(0x198, new[] { 1, 65 });

            Assert.Equal(1001UL, read.PerCoreMsrData[1]);
            Assert.Equal(1065UL, read.PerCoreMsrData[65]);
        }

        /// <summary>
        /// A per-core reading past its feature's limit reads as 0; a feature with no limit keeps
        /// what was read.
        /// </summary>
        [Fact]
        public void PerCoreProvidersRejectOnlyValuesPastTheirFeaturesLimit()
        {
            // Wraps the values under the provider's own result label and asks for 2 cores. The
            // values appear in the result in the order given.
            ulong[] Read(CommonDefinitions.PerCoreFeature feature, params ulong[] values)
            {
                PerCoreProviderBase provider = new PerCoreProviderFactory().Make(feature);
                return provider.GetResponseData(new JObject { [provider.GetResultLabel] = new JObject { ["Values"] = new JArray(values) } }, 2);
            }

            // 0x7F is within the limit and kept, while 0x80 is past it and reads as 0.
            Assert.Equal(new ulong[] { 0x7F, 0 }, Read(CommonDefinitions.PerCoreFeature.TargetPstateValue, 0x7F, 0x80));
            Assert.Equal(new ulong[] { 255, 40 }, Read(CommonDefinitions.PerCoreFeature.MAX_PERF, 255, 40));
            // APERF has no limit, so even a value above 32 bits passes through.
            Assert.Equal(new ulong[] { 123456789012, 7 }, Read(CommonDefinitions.PerCoreFeature.APERF, 123456789012, 7));
        }

        [Fact]
        public void ServicesUnityInitializerRegistersServicesOverTheFramework()
        {
            // Registers into the shared container, which is why this class belongs to the shared
            // collection.
            ServicesUnityInitializer.Initialize();

            Assert.Equal(16u, IoC.Resolve<IIpfService>().CoreCount);
            ISPDService spd = IoC.Resolve<ISPDService>();
            spd.Initialize();
            Assert.Equal(16, spd.Slots.Single().SizeGb);
            Assert.IsType<NullWatchdogService>(IoC.Resolve<IWatchdogService>());
        }
    }
}
