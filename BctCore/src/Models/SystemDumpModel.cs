/*
 * Collects a text snapshot of the machine's hardware state that a simulator can later replay. Dump
 * calls one private helper per hardware provider. Each helper resolves its service through IoC,
 * reads values and returns a section: a separator line holding '@', a bracketed header and a
 * pipe-delimited table. If anything in a helper throws, it returns an empty string and a false
 * flag instead. Dump turns the flags into a single-row SIMULATION_OPTIONS table placed at the very
 * start, and appends the validation errors last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tables = BravaRex.Common.TableReader<BravaRex.HardwareServices.SystemSimulator.SimulationOptions>;
using BravaRex.Common;
using XtuMetadata;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices.SystemSimulator;
using BravaRex.HardwareServices;

namespace BctCore.Models
{
    public static class SystemDumpModel
    {
        /// <summary>
        /// Returns the full dump, or "ERROR: " followed by the exception text if an exception
        /// escapes. Every section helper catches its own failures, so that path is reached only
        /// while writing the options table or in DumpErrors, which has no catch of its own.
        /// </summary>
        public static string Dump()
        {
            string data = string.Empty;

            try
            {
                // Always dump the smi address, no provider required.
                data += DumpSmiAddressTable();

                // Test each provider and set a breadcrumb for the sim to use
                bool msrOption;
                // Each out flag is true only when its helper produced its section; a helper that
                // fails adds nothing to data, so the sections present match the options set to
                // true.
                data += DumpMsrTable(out msrOption);

                bool mailboxOption;
                data += DumpMailboxTable(out mailboxOption);

                bool ataOption;
                data += DumpAtaTable(out ataOption);

                bool acpiIccOption;
                data += DumpAcpiTable(out acpiIccOption);

                bool watchDogOption;
                data += DumpWatchdogTable(out watchDogOption);

                bool platformDetectOption;
                data += DumpPlatformDetectionTable(out platformDetectOption);

                bool acpiMonitorOption;
                data += DumpAcpiMonitorTables(out acpiMonitorOption);

                bool mchOption;
                data += DumpMchBarTables(out mchOption);

                bool pciOption;
                data += DumpPciTables(out pciOption);

                bool iccOption;
                data += DumpIccSimulationTables(out iccOption);

                // Create the simulation option table 
                SimulationOptions simulationOptions = new SimulationOptions()
                {
                    SimulateAcpiTables = acpiIccOption,
                    SimulateMsr = msrOption,
                    SimulateRealtimeAcpi = acpiIccOption,
                    SimulateSmi = acpiIccOption,
                    SimulatePlatformDetect = platformDetectOption,
                    SimulateWatchdog = watchDogOption,
                    SimulateAcpiMonitoring = acpiMonitorOption,
                    SimulateMchBarOffsetData = mchOption,
                    SimulatePciData = pciOption,
                    SimulateIcc = iccOption,
                    SimulateRestart = true,
                    SimulateOcMailbox = mailboxOption,
                    SimulateAta = ataOption
                };
                // acpiIccOption drives three options, the ACPI tables, realtime ACPI and SMI,
                // because DumpAcpiTable's result stands for all of them, while SimulateRestart is
                // set whatever was read. The options row is prepended only now because its values
                // depend on every helper having run.
                data = Tables.WriteItems(new List<SimulationOptions>() { simulationOptions }) + data;
                // Prepending the header after the row keeps the order header, options row, then
                // sections, so the output opens with [SIMULATION_OPTIONS].
                data = "[SIMULATION_OPTIONS]\r\n" + data;
                // Create the error table 
                data += "\r\n\r\n@\r\n\r\n";
                // The error list is plain text rather than a table and always comes last, after
                // its own separator.
                data += "[VALIDATION_ERRORS]\r\n";
                data += DumpErrors();
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex;
            }

            return data;
        }

        /// <summary>
        /// Writes one ICCINPUT row per clock id used as CoreHigh, with its runtime setting and the
        /// lowest and highest of its supported frequencies, then an ICCSUPPORTEDFREQUENCIES table
        /// of the distinct frequencies across those clocks. If any clock reports an empty frequency
        /// list, Min throws and the catch drops the whole ICC dump and clears the flag.
        /// </summary>
        private static string DumpIccSimulationTables(out bool simulateFlag)
        {
            try
            {
                IIccHardwareService iccService = IoC.Resolve<IIccHardwareService>();
                string data = string.Empty;

                // Get all our Devices
                List<RawIccInput> inputTables = new List<RawIccInput>();
                List<ulong> frequencyTable = new List<ulong>();
                foreach (uint id in iccService.GetClockId(IccClockUsage.CoreHigh))
                {
                    // Union keeps the first occurrence of each value in order, so {100, 200}
                    // followed by {200, 300} gives {100, 200, 300}, and clocks that share
                    // frequencies add no duplicate rows.
                    var f = iccService.GetClockFrequencies(id);
                    var cF = iccService.ReadRuntimeClockSetting(id);

                    inputTables.Add(new RawIccInput()
                    {
                        ClockId = id,
                        Usage = IccClockUsage.CoreHigh,
                        CurrentFrequency = cF,
                        MinimumFrequency = f.Min(),
                        MaximumFrequency = f.Max()
                    });

                    // Build the frequency table
                    frequencyTable = frequencyTable.Union(f).ToList();
                }

                data += "\r\n\r\n@\r\n\r\n";
                data += "[ICCINPUT]\r\n";
                data += TableReader<RawIccInput>.WriteItems(inputTables);

                data += "\r\n\r\n@\r\n\r\n";
                data += "[ICCSUPPORTEDFREQUENCIES]\r\n";
                // Each distinct frequency becomes a one-field row so TableReader can write it like
                // the other tables.
                data += TableReader<RawIccFrequency>.WriteItems(
                    frequencyTable.Select<ulong, RawIccFrequency>(v =>
                    {
                        return new RawIccFrequency() { Frequency = v };
                    }).ToList());

                // Finish
                simulateFlag = true;
                return data;
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Tries every value of MchBarOffset with the same size argument of 4 and skips any offset
        /// whose read throws, so the table holds only offsets that could be read. The flag depends
        /// only on resolving the service: it is true even when every read failed and the table is
        /// empty.
        /// </summary>
        private static string DumpMchBarTables(out bool simulateFlag)
        {
            try
            {
                var loaded = IoC.Resolve<IMchBarService>();
                string data = string.Empty;

                // Get all our Devices
                List<RawMchBarData> offsetTables = new List<RawMchBarData>();
                foreach (MchBarOffset mcHid in Enum.GetValues(typeof(MchBarOffset)))
                {
                    try
                    {
                        offsetTables.Add(new RawMchBarData() { OffsetId = (uint)mcHid, DataValue = loaded.ReadMchBarOffset(mcHid, 4) });
                    }
                    catch
                    {
                        // Skip
                    }
                }

                data += "\r\n\r\n@\r\n\r\n";
                data += "[MCHBAROFFSET]\r\n";
                data += TableReader<RawMchBarData>.WriteItems(offsetTables);

                // Finish
                simulateFlag = true;
                return data;
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads every PciAddress value, but some only on certain processor families: the two
        /// VCTrbar addresses are read only on the two Haswell families and the two Psys offsets
        /// only on SkyLake. Addresses that are filtered out or whose read throws are left out of
        /// the table, and the flag stays true.
        /// </summary>
        private static string DumpPciTables(out bool simulateFlag)
        {
            try
            {
                var loaded = IoC.Resolve<IPlatformInformation>();
                var pci = IoC.Resolve<IPciHardwareService>();
                string data = string.Empty;

                // Get all our Devices
                List<RawPciAccessData> accessTables = new List<RawPciAccessData>();
                foreach (PciAddress address in Enum.GetValues(typeof(PciAddress)))
                {
                    try
                    {
                        bool read = false;

                        // Example: on a SkyLake part VCTrbarBar0 leaves read false and is skipped,
                        // while PsysOffset sets read and is read.
                        if (address == PciAddress.VCTrbarBar0 || address == PciAddress.VCTrbarBar1)
                        {
                            if (loaded.ProcessorFamily == ProcessorFamily.HaswellCpu || loaded.ProcessorFamily == ProcessorFamily.HaswellUltUlx)
                            {
                                read = true;
                            }
                        }
                        else if (address == PciAddress.PsysOffset || address == PciAddress.PsysMmioOffset)
                        {
                            if (loaded.ProcessorFamily == ProcessorFamily.SkyLake)
                            {
                                read = true;
                            }
                        }
                        else
                        {
                            // Everything else is always read
                            read = true;
                        }


                        if (read == true)
                        {
                            accessTables.Add(
                               new RawPciAccessData()
                               {
                                   Address = (uint)address,
                                   DataValue = pci.ReadPciData(address)
                               });
                        }
                    }
                    catch
                    {
                        // Skip
                    }
                }

                data += "\r\n\r\n@\r\n\r\n";
                data += "[PCIDATA]\r\n";
                data += TableReader<RawPciAccessData>.WriteItems(accessTables);

                // Finish
                simulateFlag = true;
                return data;
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the sampling period in milliseconds, then thermal, voltage and fan tables from
        /// the monitor registered as "Acpi". An empty monitor list returns nothing and clears the
        /// flag.
        /// </summary>
        private static string DumpAcpiMonitorTables(out bool simulateFlag)
        {
            try
            {
                string data = string.Empty;
                var loaded = IoC.Resolve<IHardwareMonitorDebug>("Acpi");

                // Test for entires... if we don't have any fail it
                if (loaded.MonitorDetails.Count() == 0)
                {
                    simulateFlag = false;
                    return string.Empty;
                }

                data += "\r\n\r\n@\r\n\r\n";
                data += "[ACPIMONITORING]\r\n";
                data += "|SamplingPeriod|\r\n";
                data += "|" + loaded.SamplingPeriod.TotalMilliseconds + "|";


                // A detail joins a category when its id has every bit of the category tag set.
                // Because the filter tests bits rather than equality, an id such as 0xA7000000
                // carries all three tags and lands in all three tables. ANDing with 0x5EFFFFFF
                // clears exactly the 0xA1000000 tag bits, so 0xA1000005 becomes usage id 5.
                var thermal = loaded.MonitorDetails
                    .Where(v => (v.Id & 0xA1000000) == 0xA1000000)
                    .Select(t =>
                    {
                        // The value has 273.15 added, is multiplied by ten and truncated: 45.0
                        // becomes 318.15, then 3181.5, then 3181. A decimal outside the uint range
                        // throws OverflowException when ToList runs this projection, and the outer
                        // catch then discards the whole monitoring dump.
                        return new RawAcpiMonitor()
                        {
                            UsageId = t.Id & 0x5EFFFFFF,
                            UniqueId = 0,
                            CurrentValue = (uint)((t.Value + (decimal)273.15) * ((decimal)10.0))
                        };
                    });

                data += "\r\n\r\n@\r\n\r\n";
                data += "[ACPIMONITORINGTHERMAL]\r\n";
                data += TableReader<RawAcpiMonitor>.WriteItems(thermal.ToList());

                var voltage = loaded.MonitorDetails
                    .Where(v => (v.Id & 0xA2000000) == 0xA2000000)
                    .Select(t =>
                    {
                        // Voltage is scaled by 1000 and made non-negative before truncation, so
                        // 1.2345 gives 1234 and -0.5 gives 500. 0x5DFFFFFF clears just the
                        // 0xA2000000 tag bits.
                        return new RawAcpiMonitor()
                        {
                            UsageId = t.Id & 0x5DFFFFFF,
                            UniqueId = 0,
                            CurrentValue = (uint)Math.Abs(t.Value * (decimal)1000.0)
                        };
                    });
                data += "\r\n\r\n@\r\n\r\n";
                data += "[ACPIMONITORINGVOLTAGE]\r\n";
                data += TableReader<RawAcpiMonitor>.WriteItems(voltage.ToList());

                var fan = loaded.MonitorDetails
                    .Where(v => (v.Id & 0xA4000000) == 0xA4000000)
                    .Select(t =>
                    {
                        // Fan values are truncated as they are, so 1500.7 gives 1500, while a
                        // value of -1 or below throws on the cast and drops the whole monitoring
                        // dump. 0x5BFFFFFF clears just the 0xA4000000 tag bits.
                        return new RawAcpiMonitor()
                        {
                            UsageId = t.Id & 0x5BFFFFFF,
                            UniqueId = 0,
                            CurrentValue = (uint)t.Value
                        };
                    });
                data += "\r\n\r\n@\r\n\r\n";
                data += "[ACPIMONITORINGFAN]\r\n";
                data += TableReader<RawAcpiMonitor>.WriteItems(fan.ToList());


                // Finish
                simulateFlag = true;
                return data;
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies five platform-detection properties into a single-row PLATFORMDETECT table; a
        /// throw while resolving or reading any of them drops the section.
        /// </summary>
        private static string DumpPlatformDetectionTable(out bool simulateFlag)
        {
            try
            {
                string data = string.Empty;
                var loaded = IoC.Resolve<PlatformDetection.IPlatformDetect>();

                data += "\r\n\r\n@\r\n\r\n";
                data += "[PLATFORMDETECT]\r\n";

                RawPlatformDetect tbl = new RawPlatformDetect();
                tbl.IsiGfxPresent = loaded.IsiGfxPresent;
                tbl.IsXtuSupported = loaded.IsXtuSupported;
                tbl.Platform = loaded.Platform;
                tbl.Processor = loaded.Processor;
                tbl.TypeOfPlatform = loaded.TypeOfPlatform;

                data += TableReader<RawPlatformDetect>.WriteItems(new List<RawPlatformDetect>() { tbl });

                // Finish
                simulateFlag = true;
                return data;
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Each TimeSpan is stored as whole seconds, with the fraction cut by the int cast, so a
        /// 1.5 s resolution is written as 1 and anything under a second as 0.
        /// </summary>
        private static string DumpWatchdogTable(out bool simulateFlag)
        {
            try
            {
                string data = string.Empty;
                var loaded = IoC.Resolve<IWatchdogService>();

                data += "\r\n\r\n@\r\n\r\n";
                data += "[WATCHDOG]\r\n";

                RawWatchdog tbl = new RawWatchdog();
                tbl.Failed = loaded.Failed;
                tbl.Enabled = loaded.IsEnabled;
                tbl.PostEnabled = loaded.IsPostSupportEnabled;
                tbl.Running = loaded.IsRunning;
                tbl.MinimumTimeout = (int)loaded.MinimumTimeoutPeriod.TotalSeconds;
                tbl.MaximumTimeout = (int)loaded.MaximumTimeoutPeriod.TotalSeconds;
                tbl.CountdownTime = (int)loaded.CurrentCountdownTime.TotalSeconds;
                tbl.TimeoutResolution = (int)loaded.TimeoutResolution.TotalSeconds;

                data += TableReader<RawWatchdog>.WriteItems(new List<RawWatchdog>() { tbl });
                // Finish
                simulateFlag = true;
                return data;
            }
            catch
            {
                simulateFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Combines three sources: the tunable controls' own dump, one DISCRETE section per
        /// recorded GetSupportedDiscreteValues call, named after its ImplementationType, and the
        /// XMP profile dump. A failure in any of them discards all three and clears the flag, which
        /// Dump reuses for the ACPI table, realtime ACPI and SMI options.
        /// </summary>
        private static string DumpAcpiTable(out bool simulationFlag)
        {
            try
            {
                string data = string.Empty;
                var cpuControls = IoC.Resolve<BctCore.Interfaces.ITunableControlsModel>();

                // Write out the data
                data += "\r\n\r\n@\r\n\r\n";
                data += cpuControls.DumpControls();
                // Get all our method records
                var dataAccess = IoC.Resolve<BravaRex.HardwareServices.IAcpiHardwareRecording>();

                // Get the controls record, write it out
                foreach (var record in dataAccess.AcpiHardwareRecord)
                {
                    // Only recorded calls of this method type produce output; a record with a null
                    // return value still writes its header, with an empty list passed to
                    // WriteItems.
                    if (record.MethodCall == AcpiMethodCallType.GetSupportedDiscreteValues)
                    {
                        // Build it
                        data += "\r\n\r\n@\r\n\r\n";
                        data += string.Format("[DISCRETE.{0}]\r\n", record.ImplementationType);

                        IEnumerable<AcpiDiscreteValue> vals;
                        if (record.ReturnValue != null)
                        {
                            vals = AcpiHardwareSerialization.FromGetSupportedDiscreteValues(record.ReturnValue);
                        }
                        else
                        {
                            vals = new List<AcpiDiscreteValue>();
                        }

                        // Convert them
                        List<DiscreteValueDump> newVals = new List<DiscreteValueDump>();
                        foreach (var v in vals)
                        {
                            newVals.Add(new DiscreteValueDump() { BiosValue = v.BiosValue, DisplayValue = v.DisplayValue });
                        }

                        data += TableReader<DiscreteValueDump>.WriteItems(newVals);
                    }
                }

                // The XMP dump writes both of its profiles with its own separator between them, so
                // only one separator is added here.
                var xmpControls = IoC.Resolve<BctCore.Interfaces.IXmpProfilesModel>();
                data += "\r\n\r\n@\r\n\r\n";
                data += xmpControls.DumpControls();

                // Finish
                simulationFlag = true;
                return data;
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Row shape for the DISCRETE tables, holding just the two values copied from each
        /// AcpiDiscreteValue.
        /// </summary>
        public class DiscreteValueDump
        {
            public uint BiosValue { get; set; }
            public int DisplayValue { get; set; }
        }

        /// <summary>
        /// The MSR section is whatever the MSR model's ReadCpuInfo returns, after a separator; the
        /// flag is true whenever that call returns.
        /// </summary>
        private static string DumpMsrTable(out bool simulationFlag)
        {
            try
            {
                string data = string.Empty;
                var msrModel = IoC.Resolve<BctCore.Interfaces.IMsrModel>();

                data += "\r\n\r\n@\r\n\r\n";
                data += msrModel.ReadCpuInfo();

                // Finish
                simulationFlag = true;
                return data;
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Same pattern as DumpMsrTable, using the OC mailbox model's ReadCpuInfo.
        /// </summary>
        private static string DumpMailboxTable(out bool simulationFlag)
        {
            try
            {
                string data = string.Empty;
                var mb = IoC.Resolve<BctCore.Interfaces.IOcMailboxModel>();

                data += "\r\n\r\n@\r\n\r\n";
                data += mb.ReadCpuInfo();

                // Finish
                simulationFlag = true;
                return data;
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Same pattern as DumpMsrTable, using the ATA model's ReadDriveInfo.
        /// </summary>
        private static string DumpAtaTable(out bool simulationFlag)
        {
            try
            {
                string data = string.Empty;
                var model = IoC.Resolve<BctCore.Interfaces.IAtaModel>();

                data += "\r\n\r\n@\r\n\r\n";
                data += model.ReadDriveInfo();

                // Finish
                simulationFlag = true;
                return data;
            }
            catch
            {
                simulationFlag = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a one-column table by hand, with header |Address| and the provider's SmiAddress
        /// as its only row. It sets no flag, since Dump ties the SMI option to the ACPI flag, and a
        /// failure just leaves the section out.
        /// </summary>
        private static string DumpSmiAddressTable()
        {
            try
            {
                string data = string.Empty;
                var provider = IoC.Resolve<IAcpiHwInit>();
                data += "\r\n\r\n@\r\n\r\n";
                data += "[SMIADDRESS]";
                data += "\r\n|Address|\r\n";
                data += "|" + provider.SmiAddress.ToString() + "|";

                return data;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists validation results sorted by Id. Each entry has a title line with the hex and
        /// decimal id and a name, then the error id, error and description, then a dashed divider.
        /// The name comes from the knob metadata when the id is known there and from
        /// ControlIdHelper otherwise, so Initialize must run before TryGetKnob; for id 42 the title
        /// is the hex display, "(42)" and the name.
        /// </summary>
        private static string DumpErrors()
        {
            KnobMetadataManager mgr = new KnobMetadataManager();
            mgr.Initialize();

            string data = string.Empty;

            string name;
            KnobMetadata item;
            foreach (ControlValidationResult result in ControlValidationManager.ValidationResults.OrderBy(p => p.Id))
            {
                name = string.Empty;
                if (mgr.TryGetKnob((uint)result.Id, out item))
                {
                    name = string.Format(
                        "{0} ({1}) {2}",
                        HexHelper.CreateHexDisplay((uint)result.Id),
                        result.Id,
                        item.Name ?? string.Empty);
                }
                else
                {
                    name = string.Format(
                        "{0} ({1}) {2}",
                        HexHelper.CreateHexDisplay((uint)result.Id),
                        result.Id,
                        ControlIdHelper.ControlIdToControlName((uint)result.Id));
                }

                data += name + "\r\n";
                data += "Error Id: " + result.Id + "\r\n";
                data += "Error: " + result.Error + "\r\n";
                data += "Description: " + result.Description + "\r\n";
                data += "\r\n\r\n-------------------------\r\n\r\n";
            }

            // Every '@' becomes a space because a line holding '@' separates sections of the dump,
            // and the error text must not add one.
            data = data.Replace('@', ' ');
            return data;
        }
    }
}
