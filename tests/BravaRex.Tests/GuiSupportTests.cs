/*
 * Covers three helpers the GUI layer uses. BlockingSection counts nested blocks and stays blocking
 * until the outermost scope is disposed. StringHelpers turns a monitor value into display text,
 * with its unit and an optional Celsius to Fahrenheit conversion. BasicMonitor keeps a minimum, a
 * maximum and an average, and Start clears them.
 */
using System.Globalization;
using System.Threading;
using BravaRex.Common;
using PerfTuneCommon;
using PerfTuneCommon.DataClasses;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// The shared pieces the GUI's view models and managers rest on: blocking proposals while a
    /// control copies its own value, monitor values as shown, monitor statistics.
    /// </summary>
    public class GuiSupportTests
    {
        [Fact]
        public void NestedBlocksKeepBlockingUntilTheOuterOneEnds()
        {
            // Each Block() returns a disposable scope, so the using blocks mark where blocking
            // starts and ends.
            BlockingSection section = new BlockingSection();
            using (section.Block())
            {
                using (section.Block())
                {
                    Assert.True(section.IsBlocking);
                }

                // Disposing the inner scope does not end blocking while the outer one is still
                // open.
                Assert.True(section.IsBlocking);
            }

            Assert.False(section.IsBlocking);
        }

        [Fact]
        public void MonitorValuesAreFormattedWithTheirUnitsAndInFahrenheitWhenAsked()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture fixes the decimal separator to ".", so the expected strings
            // hold on any machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // The format may be a braced placeholder such as "{0.0}" or a bare pattern such as
                // "0"; both yield the number followed by a space and the unit.
                Assert.Equal("49.5 °C", StringHelpers.FormatMonitorValue("{0.0}", "°C", 49.5m, false));
                // With Fahrenheit on, a °C value is converted and its unit swapped: 49.5 × 9 / 5 +
                // 32 = 121.1.
                Assert.Equal("121.1 °F", StringHelpers.FormatMonitorValue("{0.0}", "°C", 49.5m, true));
                // The Fahrenheit flag changes only °C values: a MHz value passes through
                // unchanged.
                Assert.Equal("4800 MHz", StringHelpers.FormatMonitorValue("0", "MHz", 4800m, true));
            }
            finally
            {
                // The culture belongs to the thread, which other tests reuse, so it is restored
                // even if an assertion throws.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void StartingAMonitorForgetsItsRecordedValuesButKeepsItReady()
        {
            BasicMonitor monitor = new BasicMonitor { Id = "1000" };
            // A new monitor is not ready, and values recorded before Start do not make it ready.
            Assert.False(monitor.MonitorIsReady);
            monitor.UpdateValue(40m);
            monitor.UpdateValue(60m);

            // Start drops the 40 and 60 already recorded, so only the values that follow count.
            monitor.Start();
            monitor.UpdateValue(50m);

            Assert.True(monitor.MonitorIsReady);
            // With 50 as the only value since Start, the minimum, the maximum and the average are
            // all 50.
            Assert.Equal(50m, monitor.MinimumRecordedValue);
            Assert.Equal(50m, monitor.MaximumRecordedValue);
            Assert.Equal(50m, monitor.AverageValue);
        }
    }
}
