/*
 * Checks that the knob and monitor metadata managers load their embedded data files on Initialize
 * and look up entries by control id. A miss returns false instead of throwing.
 */
using XtuMetadata;
using Xunit;

namespace BravaRex.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void KnobMetadataComesFromTheEmbeddedFile()
        {
            var manager = new KnobMetadataManager();
            // Lookups need Initialize first, because that is where the embedded file is read.
            manager.Initialize();

            Assert.True(manager.TryGetKnob(34, out KnobMetadata offset));
            Assert.Equal("Core Voltage Offset", offset.Name);
            Assert.Equal("mV", offset.Units);
            // Entries also carry a display format string, which StringHelpers-style formatting
            // takes.
            Assert.Equal("0", offset.FormatString);
            Assert.True(manager.TryGetKnob(3489660933u, out KnobMetadata ratio));
            Assert.Equal("x", ratio.Units);
            // A cooling-class id finds its class entry whatever its low byte.
            Assert.True(manager.TryGetKnob(0xC0000312u, out KnobMetadata cooling));
            // The class entry found keeps its own control id, with the low byte cleared, not the
            // id that was asked for.
            Assert.Equal(0xC0000300u, cooling.ControlId);
            // An unknown id returns false.
            Assert.False(manager.TryGetKnob(123456, out _));
        }

        [Fact]
        public void MonitorMetadataComesFromTheEmbeddedFile()
        {
            var manager = new MonitorMetadataManager();
            manager.Initialize();

            // The monitor id is the same one ServiceLayerTests uses for package temperature.
            Assert.True(manager.TryGetMonitor(2701131777u, out MonitorMetadata temperature));
            Assert.Equal("Package Temperature", temperature.Name);
            Assert.Equal("°C", temperature.Units);
            Assert.Equal("0", temperature.FormatString);
            Assert.False(manager.TryGetMonitor(424242, out _));
        }
    }
}
