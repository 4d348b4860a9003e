using System.Collections.Generic;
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
    /// control copies its own value, monitor values as shown, monitor statistics, error names
    /// and the operations that change active values.
    /// </summary>
    public class GuiSupportTests
    {
        [Fact]
        public void NestedBlocksKeepBlockingUntilTheOuterOneEnds()
        {
            BlockingSection section = new BlockingSection();
            using (section.Block())
            {
                using (section.Block())
                {
                    Assert.True(section.IsBlocking);
                }

                Assert.True(section.IsBlocking);
            }

            Assert.False(section.IsBlocking);
        }

        [Fact]
        public void MonitorValuesAreFormattedWithTheirUnitsAndInFahrenheitWhenAsked()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("49.5 °C", StringHelpers.FormatMonitorValue("{0.0}", "°C", 49.5m, false));
                Assert.Equal("121.1 °F", StringHelpers.FormatMonitorValue("{0.0}", "°C", 49.5m, true));
                Assert.Equal("4800 MHz", StringHelpers.FormatMonitorValue("0", "MHz", 4800m, true));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void StartingAMonitorForgetsItsRecordedValuesButKeepsItReady()
        {
            BasicMonitor monitor = new BasicMonitor { Id = "1000" };
            Assert.False(monitor.MonitorIsReady);
            monitor.UpdateValue(40m);
            monitor.UpdateValue(60m);

            monitor.Start();
            monitor.UpdateValue(50m);

            Assert.True(monitor.MonitorIsReady);
            Assert.Equal(50m, monitor.MinimumRecordedValue);
            Assert.Equal(50m, monitor.MaximumRecordedValue);
            Assert.Equal(50m, monitor.AverageValue);
        }

        [Fact]
        public void ErrorNamesAndOperationDescriptionsReadAsWords()
        {
            Assert.Equal("Value Out Of Range", TuningErrorCode.ValueOutOfRange.ToErrorName());
            Assert.Equal("UVP Violation", TuningErrorCode.UVPViolation.ToErrorName());
            Assert.Equal("applying profile Gaming", TuningOperation.ProfileApply.ToActionDescription("Gaming"));
        }

        [Fact]
        public void OnlyAppliesAndTheirOwnAppliersChangeActiveValues()
        {
            Assert.True(TuningOperation.Volatile.IsApply());
            Assert.True(TuningOperation.IntelSpeedOptimizer.ChangesActiveValues());
            Assert.False(TuningOperation.IntelSpeedOptimizer.IsApply());
            Assert.False(TuningOperation.ControlChanges.ChangesActiveValues());
        }

        [Fact]
        public void ControlsAreCategorisedByTheLevelsOfTheirCategoryUnlessTheGuiSetsThem()
        {
            TuningControl control = new TuningControl { Category = "Processor.Turbo.Ratios" };
            Assert.Equal("Processor", control.PrimaryCategory);
            Assert.Equal("Ratios", control.SubCategory2);
            Assert.Null(control.SubCategory3);

            control.PrimaryCategory = "SSD";
            Assert.Equal("SSD", new TuningControl(control).PrimaryCategory);
        }

        [Fact]
        public void SavedControlStatesAreReadBackFromXml()
        {
            string xml = XmlSerializationHelper.SerializeToXml(new List<ComponentInfo> { new ComponentInfo { Id = "BrandString", Value = "Test" } });

            List<ComponentInfo> read = (List<ComponentInfo>)StringHelpers.DeserializeObject(xml, typeof(List<ComponentInfo>));

            Assert.Equal("Test", Assert.Single(read).Value);
        }
    }
}
