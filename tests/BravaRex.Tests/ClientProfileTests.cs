/*
 * Drives the profile library through a client library set up the way the service layer sets it up,
 * and checks how profiles survive in the database file. The first test needs IoC to hold the
 * platform detection and the client library before Initialize, and then follows one profile from
 * add to remove by name. The second test points the raw profile store at a file that is not a
 * database and checks that the store starts empty and writable. Both register into the shared IoC
 * container, which is why the class joins the shared collection and never runs alongside its other
 * members.
 */
using System;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.Core.Client;
using Intel.Overclocking.SDK.Profile;
using Xunit;
using XtuCoreClient;

namespace BravaRex.Tests
{
    /// <summary>
    /// The profile database (SQLite behind SqlCompactAdapter) as PerfTuneService (Xtu3ServiceLayer) reaches it:
    /// a ClientLibrary registered in IoC, the GUI's IUiPlatformDetect, and ProfileLibrary. None
    /// of this needs the server.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class ClientProfileTests
    {
        [Fact]
        public void ProfilesAreAddedReadRenamedUpdatedAndRemoved()
        {
            // Registered before the client library exists, because the profile library asks IoC
            // for the platform detection.
            IoC.RegisterInstance<IUiPlatformDetect>(new UiPlatformDetect());
            ClientLibrary client = new ClientLibrary();
            // The client library is registered before Initialize, so that code resolving
            // IClientLibrary during start-up finds this instance.
            IoC.RegisterInstance<IClientLibrary>(client);
            client.Initialize(false, string.Empty);
            IProfileLibrary library = client.ProfileLibrary;
            // A fresh GUID in the name keeps runs apart when they share one database file, since
            // profiles are keyed by name.
            string name = "Test " + Guid.NewGuid();
            XtuTuningProfile profile = new XtuTuningProfile { ProfileName = name, IsUserVisible = true, CreationDate = DateTime.Now };
            // One tuning item: control "29" proposed at 57, shown as "57 x", enabled; each of
            // these four fields is checked after the read-back.
            profile.TuningProfile.ProposedValues.Add(new TuningItem("29", new TuningValue { Value = 57, Display = "57 x" }, true));

            library.AddProfile(profile, "hash", false, false);
            XtuTuningProfile stored = library.GetProfile(name);
            TuningItem item = stored.TuningProfile.ProposedValues.Single();
            // The id is assigned on add and must parse as a non-empty GUID.
            Assert.NotEqual(Guid.Empty, Guid.Parse(stored.ProfileId));
            Assert.True(stored.IsUserVisible);
            Assert.Equal(("29", 57m, "57 x", true), (item.ControlId, item.ProposedValue.Value, item.ProposedValue.Display, item.IsEnabled));
            // The stored profile also lists its controls, here the single control id taken from
            // its proposed values.
            Assert.Equal("29", stored.Controls.Single().Id);

            // The library knows profiles by name, so a second profile of the same name is refused.
            Assert.Throws<ArgumentException>(() => library.AddProfile(new XtuTuningProfile { ProfileName = name }, "hash", false, false));
            // The refused add left exactly one profile under the name.
            Assert.Single(library.GetProfiles(), p => p.ProfileName == name);

            // Renamed as Xtu3ProfilesModel renames: the new name is freed, then only the name is written.
            library.RemoveProfile(name + " renamed");
            // The rename is made on the object that was read back, so the ProfileId travels with
            // it.
            stored.ProfileName = name + " renamed";
            // The true flag writes the name only, and the old name stops resolving.
            library.UpdateProfile(stored, "hash", true);
            Assert.Null(library.GetProfile(name));

            XtuTuningProfile renamed = library.GetProfile(name + " renamed");
            // The renamed entry keeps the id, so it is the same row and not a copy.
            Assert.Equal(stored.ProfileId, renamed.ProfileId);
            renamed.TuningProfile.ProposedValues[0] = new TuningItem("29", new TuningValue { Value = 58 }, true);
            // With the flag false the proposed values are written, and 57 becomes 58.
            library.UpdateProfile(renamed, "hash", false);
            Assert.Equal(58m, library.GetProfile(name + " renamed").TuningProfile.ProposedValues.Single().ProposedValue.Value);

            library.RemoveProfile(name + " renamed");
            // A removed name reads back as null rather than throwing.
            Assert.Null(library.GetProfile(name + " renamed"));
        }

        [Fact]
        public void AnOlderDatabaseFileIsReplacedByAnEmptyOne()
        {
            IoC.RegisterInstance<IUiPlatformDetect>(new UiPlatformDetect());
            // A unique temporary path with the .sdf extension the store uses.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sdf");
            // Plain text stands where the database file is expected.
            File.WriteAllText(path, "not an SQLite file");
            ClientTuningProfiles profiles = new ClientTuningProfiles();
            // Initialize meets the unreadable file and begins with an empty profile set in its
            // place instead of failing.
            profiles.Initialize(path);

            Assert.Empty(profiles.GetProfiles());
            // The replacement is a working database: a profile written now is read back under its
            // name.
            profiles.CreateProfile(new ClientTuningProfile { Name = "Kept" });
            Assert.Equal("Kept", profiles.GetProfiles().Single().Name);
            // Reached only if every assertion passed, so a failing run leaves the file behind.
            File.Delete(path);
        }
    }
}
