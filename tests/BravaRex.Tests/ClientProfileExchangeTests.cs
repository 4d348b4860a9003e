/*
 * Xunit tests that create a direct-mode client per test and run profile files, program pairings
 * and the generic settings store end to end against real temp files. Profiles and files get fresh
 * GUID names and are deleted at the end, since these tests share one engine container. The pairing
 * test changes a live control value and waits for it to take effect, and the settings test
 * subclasses SettingsBase with its own schema so it can damage the database on purpose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.Common.Database;
using Intel.Overclocking.SDK.Profile;
using Intel.Overclocking.SDK.Tuning;
using Xunit;
using XtuCoreClient;

namespace BravaRex.Tests
{
    /// <summary>
    /// What PerfTune does with profiles beyond the database, through ClientLibrary in
    /// direct mode: export and import of profile files, programs paired with profiles, and the
    /// settings databases its managers derive from SettingsBase.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ClientProfileExchangeTests
    {
        /// <summary>
        /// Used as a uint to find the control and in its string form as the profile item id, so
        /// both refer to the same control.
        /// </summary>
        private const uint OneCoreTurboRatio = 29;

        private static IProfileLibrary DirectProfileLibrary()
        {
            // IUiPlatformDetect is registered before the client initializes in direct mode; every
            // call builds and registers a new client.
            IoC.RegisterInstance<IUiPlatformDetect>(new UiPlatformDetect());
            ClientLibrary client = new ClientLibrary();
            IoC.RegisterInstance<IClientLibrary>(client);
            client.Initialize(true, string.Empty);
            return client.ProfileLibrary;
        }

        private static string AddProfile(IProfileLibrary library, decimal ratio)
        {
            string name = "Exchange " + Guid.NewGuid();
            XtuTuningProfile profile = new XtuTuningProfile { ProfileName = name, IsUserVisible = true };
            profile.TuningProfile.ProposedValues.Add(new TuningItem(OneCoreTurboRatio.ToString(), new TuningValue { Value = ratio, Display = ratio + " x" }, true));
            library.AddProfile(profile, "hash", false, false);
            return name;
        }

        [Fact]
        public void AnExportedProfileIsImportedBackUnderItsFileNameWithItsOutOfRangeValuesResolved()
        {
            IProfileLibrary library = DirectProfileLibrary();
            // 99 is the stored value: the test expects the file to keep it and the import to
            // resolve it to the control's largest supported value.
            string name = AddProfile(library, 99);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xtu");
            Assert.Equal(ExportState.Succeeded, library.ExportProfile(name, file));

            Assert.Equal(ImportState.Imported, library.ImportProfile(file, out string imported));
            // The import takes its name from the file, not from the profile inside it, so the GUID
            // file name becomes the profile name.
            Assert.Equal(Path.GetFileNameWithoutExtension(file), imported);
            TuningItem item = library.GetProfile(imported).TuningProfile.ProposedValues.Single();
            Assert.Equal((OneCoreTurboRatio.ToString(), 99m, "99 x"), (item.ControlId, item.ProposedValue.Value, item.ProposedValue.Display));
            ImportResolutionItem resolved = library.GetImportedControlList().ModifiedImportResolutionItems.Single();
            ClientTuningControl ratio = TuningLibrary.Instance.GetAvailableControls().Single(c => c.Id == OneCoreTurboRatio);
            // The resolution item proposes the control's maximum supported value in place of 99,
            // and its possible values end at that same maximum.
            Assert.Equal(ratio.SupportedValues.Max(), resolved.ProposedValue.Value);
            Assert.Equal(ratio.SupportedValues.Max(), resolved.Control.PossibleValues.Max(v => v.Value));

            // The same file again: its name is taken now.
            Assert.Equal(ImportState.ProfileNameExists, library.ImportProfile(file, out _));
            library.RemoveProfile(name);
            library.RemoveProfile(imported);
            File.Delete(file);
        }

        [Fact]
        public void AnImportRefusesAnotherFileTypeAFileThatIsNoProfileAndTheDefaultProfilesName()
        {
            IProfileLibrary library = DirectProfileLibrary();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xtu");
            File.WriteAllText(file, "<NotAProfile />");
            // The .xtu extension passes, but the content is not a profile, so the format check
            // fails.
            Assert.Equal(ImportState.InvalidFileFormat, library.ImportProfile(file, out _));
            // The .txt path is never written, yet the result is InvalidFileType, so the extension
            // alone decides it.
            Assert.Equal(ImportState.InvalidFileType, library.ImportProfile(Path.ChangeExtension(file, ".txt"), out _));

            // A file named after the default profile would import under that name, and that name
            // is reserved.
            string reserved = Path.Combine(Path.GetTempPath(), library.GetDefaultProfile().ProfileName + ".xtu");
            Assert.Equal(ExportState.Succeeded, library.ExportDefaultProfile("Any", reserved));
            Assert.Equal(ImportState.ReservedProfileNameError, library.ImportProfile(reserved, out _));
            Assert.Equal(ExportState.ProfileNotFound, library.ExportProfile("No such profile " + Guid.NewGuid(), file));
            File.Delete(file);
            File.Delete(reserved);
        }

        [Fact]
        public void APairedProgramsProfileIsKeptReadBackAndAppliedWhenTheProgramStarts()
        {
            IProfileLibrary library = DirectProfileLibrary();
            decimal active = TuningLibrary.Instance.GetAvailableControls().Single(c => c.Id == OneCoreTurboRatio).ActiveValue;
            // The target always differs from the active value, so the change can be seen: an
            // active 55 gives 54, and anything else gives 55.
            decimal target = active == 55m ? 54m : 55m;
            string name = AddProfile(library, target);
            string pairsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            AppProfileLibrary pairing = new AppProfileLibrary { PairsFile = pairsFile };
            // Paired for mains power only, as the GUI pairs on a machine without a battery.
            Assert.True(pairing.AddProcessProfile("sleep.exe", name, null));

            // A second instance over the same file shows the pairing was saved to disk, not just
            // held in memory.
            AppProfileLibrary readBack = new AppProfileLibrary { PairsFile = pairsFile };
            readBack.Initialize();
            ProcessProfilePair pair = readBack.GetProcessProfilePairs().Single();
            // A null battery profile reads back as the id "No Profile Pairing", and the pair reads
            // back as enabled.
            Assert.Equal(("sleep.exe", name, library.GetProfile(name).ProfileId, "No Profile Pairing", true), (pair.ProcessName, pair.ACProfileName, pair.ACProfileId, pair.BatteryProfileId, pair.Enabled));

            string activeProcess = null;
            readBack.OnActiveProcessChanged += p => activeProcess = p;
            // Start watches for the paired program; the loop then waits up to 100 × 100 ms for the
            // active ratio to reach the target.
            readBack.Start();
            using (Process program = Process.Start(new ProcessStartInfo("sleep", "10") { UseShellExecute = false }))
            {
                for (int i = 0; i < 100 && TuningLibrary.Instance.GetAvailableControls().Single(c => c.Id == OneCoreTurboRatio).ActiveValue != target; i++)
                {
                    Thread.Sleep(100);
                }

                // Stop comes before Kill, and the value is asserted after both, so the test
                // expects the profile to stay applied after the program is gone.
                readBack.Stop(true);
                program.Kill();
            }

            Assert.Equal("sleep.exe", activeProcess);
            Assert.Equal(target, TuningLibrary.Instance.GetAvailableControls().Single(c => c.Id == OneCoreTurboRatio).ActiveValue);
            library.RemoveProfile(name);
            File.Delete(pairsFile);
        }

        [Fact]
        public void AnUnreadablePairsFileIsEmptiedAndHotkeysThatTheSystemCannotRegisterLeavePairingOff()
        {
            string pairsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(pairsFile, "not xml");
            AppProfileLibrary pairing = new AppProfileLibrary { PairsFile = pairsFile };
            // Initialize meets content that is not XML, empties the pairs and reports that it
            // removed them.
            pairing.Initialize();
            Assert.True(pairing.HavePairsBeenRemoved());
            Assert.Empty(pairing.GetProcessProfilePairs());
            Assert.False(pairing.UpdateProcessProfile("sleep.exe", "A", "B"));

            HotkeyPattern pattern = new HotkeyPattern(System.Windows.Input.Key.F5, System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt);
            pairing.RegisterHotkeyPairing(pattern, "A");
            // The system cannot register the hotkey here, so pairing stays off; the read-back
            // below shows the pattern was still written to the file.
            pairing.StartHotkeyPairing();
            Assert.False(pairing.IsHotkeyPairingRunning);
            AppProfileLibrary readBack = new AppProfileLibrary { PairsFile = pairsFile };
            readBack.Initialize();
            Assert.Equal("Ctrl+Alt+F5", readBack.HotkeyPairs.Single().Key.ToString());
            pairing.RemoveHotkeyPairing("A");
            Assert.Empty(pairing.HotkeyPairs);
            File.Delete(pairsFile);
        }

        [Fact]
        public void ASettingIsSavedReadBackAndDeletedAndABadDatabaseIsReplacedByTheInitialSettings()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // One instance writes the value and a fresh one reads it, so the value must come from
            // disk.
            new NameValueSettings(folder).UpdateSettingInXmlDatabase(new NameValuePair { Name = "Mode", Value = "Compact" }, "NameValuePair", "Name", "Mode");
            NameValueSettings settings = new NameValueSettings(folder);
            Assert.Equal("Compact", settings.GetSetting("NameValuePair", "Name", "Mode").Value);
            Assert.True(File.Exists(Path.Combine(folder, "uisettings.xml")));

            settings.DeleteSettingInXmlDatabase("NameValuePair", "Name", "Mode");
            Assert.Null(new NameValueSettings(folder).GetSetting("NameValuePair", "Name", "Mode"));

            settings.UpdateSettingInXmlDatabase(new NameValuePair { Name = "Mode", Value = "Full" }, "NameValuePair", "Name", "Mode");
            string database = Path.Combine(folder, "uisettings.db");
            // Changing the schema version from 1.0 to 0.9 makes the store reject the database, so
            // a fresh instance no longer finds the setting.
            File.WriteAllText(database, File.ReadAllText(database).Replace("databaseSchemaVersion=\"1.0\"", "databaseSchemaVersion=\"0.9\""));
            Assert.Null(new NameValueSettings(folder).GetSetting("NameValuePair", "Name", "Mode"));
            // This database has the right version, but an Other element stands where only
            // NameValuePair is allowed, so the schema rejects it as well.
            File.WriteAllText(database, "<SettingsOfNameValuePair databaseSchemaVersion=\"1.0\"><SettingsList><Other /></SettingsList></SettingsOfNameValuePair>");
            Assert.Empty(new NameValueSettings(folder).Names);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Its properties match the Name and Value elements the schema below allows.
        /// </summary>
        public class NameValuePair
        {
            public string Name { get; set; }

            public string Value { get; set; }
        }

        /// <summary>
        /// The name/value store as the GUI's SavedDbSettings sets it up.
        /// </summary>
        private class NameValueSettings : SettingsBase<NameValuePair>
        {
            /// <summary>
            /// Root SettingsOfNameValuePair with a required databaseSchemaVersion attribute and
            /// exactly one SettingsList, holding any number of NameValuePair entries, each with one
            /// Name and one Value in either order.
            /// </summary>
            private const string Schema = @"<xsd:schema xmlns:xsd='http://www.w3.org/2001/XMLSchema'>
                <xsd:element name='SettingsOfNameValuePair'><xsd:complexType><xsd:sequence>
                  <xsd:element name='SettingsList' minOccurs='1' maxOccurs='1'><xsd:complexType><xsd:sequence>
                    <xsd:element name='NameValuePair' minOccurs='0' maxOccurs='unbounded'><xsd:complexType><xsd:all>
                      <xsd:element name='Name' minOccurs='1' maxOccurs='1' />
                      <xsd:element name='Value' minOccurs='1' maxOccurs='1' />
                    </xsd:all></xsd:complexType></xsd:element>
                  </xsd:sequence></xsd:complexType></xsd:element>
                </xsd:sequence>
                <xsd:attribute name='databaseSchemaVersion' type='xsd:string' use='required' />
                </xsd:complexType></xsd:element>
              </xsd:schema>";

            public NameValueSettings(string folder)
            {
                // Passes the xml file, the db file, the schema, the name of the initial settings
                // and the version "1.0" that the database attribute must carry.
                InitializeSettings(Path.Combine(folder, "uisettings.xml"), Path.Combine(folder, "uisettings.db"), Schema, "IntelOverclockingSDK.Common.Database.InitialUiSettings.xml", "1.0");
            }

            public string[] Names
            {
                // Every Name element in the loaded settings, whichever entry it sits in; empty
                // when a rejected database left no names.
                get { return _xmlDocSettingsNode.Descendants("Name").Select(n => n.Value).ToArray(); }
            }
        }
    }
}
