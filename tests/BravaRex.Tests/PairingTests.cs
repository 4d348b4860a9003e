/*
 * Builds the pairing control panel's model over the pairing SDK, with a temporary store file
 * written fresh for every test. The constructor writes three pairings, two for the current user
 * and one for a user called guest, points the SDK at the file through IAP_STORE, then initializes
 * the SDK and creates the model. Changes the model makes asynchronously raise PairingDataChanged,
 * which sets an event that WaitForChange awaits and resets. xUnit builds a new instance per test
 * and disposes it afterwards, so every test starts from the same three pairings.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using IAPControlPanel.Models;
using IAPControlPanel.Storage;
using Intel.ApplicationPairing;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// The control panel's model as App creates it, over the pairing SDK stand-in (libIapSdk.so)
    /// with a store file of each test's own. Run as root, the model is the elevated one and starts
    /// showing all users.
    /// </summary>
    public class PairingTests : IDisposable
    {
        // The current user as the model finds it under Mono.
        private static readonly string UserName = WindowsIdentity.GetCurrent().Name;
        /// <summary>
        /// The SID the model derives for this user from its token, so that its pairings are matched
        /// to the current user.
        /// </summary>
        private static readonly string UserSid = "S-1-22-1-" + WindowsIdentity.GetCurrent().Token.ToInt64();
        /// <summary>
        /// A SID that belongs to no local account; its pairing is listed under the name guest.
        /// </summary>
        private const string OtherSid = "S-1-5-21-1-2-3-1001";

        /// <summary>
        /// GetTempFileName creates the file, and the constructor then overwrites it.
        /// </summary>
        private readonly string _store = Path.GetTempFileName();
        private readonly ManualResetEventSlim _changed = new ManualResetEventSlim();
        private readonly AppModel _model;

        public PairingTests()
        {
            // Each line is tab-separated: a record kind, an id, the user's SID and name, the
            // device, the application and the trust status.
            File.WriteAllLines(_store, new[]
            {
                $"pairing\t1\t{UserSid}\t{UserName}\tPhone\tRemote Tuning\ttrusted",
                $"pairing\t2\t{UserSid}\t{UserName}\tTablet\tRemote Tuning\tuntrusted",
                $"pairing\t3\t{OtherSid}\tguest\tLaptop\tMonitor\tdenied",
            });
            // Set before the SDK is initialized, so that the SDK reads this test's store.
            Environment.SetEnvironmentVariable("IAP_STORE", _store);
            SdkInstance.Initialize();
            _model = AppModelFactory.CreateModel();
            // The handler only sets the event; each test waits for it and resets it.
            _model.PairingDataChanged += (sender, e) => _changed.Set();
        }

        public void Dispose()
        {
            // The model closes before the SDK is torn down, and the store file is deleted last,
            // once nothing uses it.
            _model.Close();
            SdkInstance.Uninitialize();
            File.Delete(_store);
        }

        private string[] Devices()
        {
            // Skips non-pairing rows and sorts the device names, so comparisons do not depend on
            // list order.
            return _model.Pairings.OfType<PairingItem>().Select(p => p.DeviceName).OrderBy(d => d).ToArray();
        }

        private void WaitForChange()
        {
            // Fails after 5 seconds without the event; Reset rearms it so the next wait needs a
            // new event.
            Assert.True(_changed.Wait(TimeSpan.FromSeconds(5)), "PairingDataChanged was not raised");
            _changed.Reset();
        }

        [Fact]
        public void PairingsAreListedForAllUsersAndForThisUser()
        {
            // Running elevated, the model starts with all users shown.
            Assert.True(_model.ShowAllUsers);
            var guest = _model.Pairings.OfType<PairingItem>().Single(p => p.UserName == "guest");
            // The guest row carries the device, the application and the denied status taken from
            // the store line.
            Assert.Equal(new object[] { "Laptop", "Monitor", TrustStatus.Denied }, new object[] { guest.DeviceName, guest.ApplicationName, guest.TrustStatus });
            Assert.Equal(new[] { "Laptop", "Phone", "Tablet" }, Devices());

            _model.ShowAllUsers = false;
            // Switching to this user alone reloads the list asynchronously, so the test waits
            // before reading it.
            WaitForChange();
            Assert.Equal(new[] { "Phone", "Tablet" }, Devices());
            Assert.All(_model.Pairings, p => Assert.Equal(UserName, p.UserName));
        }

        [Fact]
        public void DeletedPairingIsGoneAndDeletingItAgainReportsPairingNotFound()
        {
            var phone = _model.Pairings.OfType<PairingItem>().Single(p => p.DeviceName == "Phone");
            // Removing a pairing also reloads asynchronously.
            _model.RemovePairing(phone);
            WaitForChange();
            Assert.Equal(new[] { "Laptop", "Tablet" }, Devices());

            // The item's pairing is gone, so a second removal surfaces the SDK status as an
            // exception.
            var e = Assert.Throws<IapStatusException>(() => _model.RemovePairing(phone));
            Assert.Equal(IapStatus.PairingNotFound, e.Status);
        }

        [Fact]
        public void DeletingAUsersPairingsLeavesThisUserListedWithoutPairings()
        {
            Assert.Equal(3, _model.Pairings.Count());
            _model.RemovePairings("guest");
            // Unlike a single removal, this list is checked straight after the call.
            Assert.Equal(new[] { "Phone", "Tablet" }, Devices());

            _model.RemovePairings(UserName);
            // Once this user has no pairings, the user still appears as one placeholder row
            // instead of vanishing.
            var left = Assert.Single(_model.Pairings);
            Assert.IsType<UserWithoutPairingsItem>(left);
            Assert.Equal(UserName, left.UserName);
        }

        [Fact]
        public void PairingIsDisabledAndEnabledAgainForAllUsersAndForThisUser()
        {
            Assert.True(_model.EnablePairing);
            Assert.True(_model.EnablePairingAllowed);
            _model.EnablePairing = false;
            // While all users are shown, this flag is the setting for all users.
            Assert.False(_model.EnablePairing);

            // This user's setting is locked while pairing is off for all users.
            _model.ShowAllUsers = false;
            // Pairing that is off for all users locks the per-user setting.
            Assert.False(_model.EnablePairingAllowed);
            _model.ShowAllUsers = true;

            _model.EnablePairing = true;
            Assert.True(_model.EnablePairing);
            // Pairing was on when the panel started, so switching it back needs no restart.
            Assert.False(_model.IsRebootRequired);

            _model.ShowAllUsers = false;
            // With pairing back on for everyone, this user's setting can be changed again.
            Assert.True(_model.EnablePairingAllowed);
            _model.EnablePairing = false;
            Assert.False(_model.EnablePairing);
            // Turning pairing off for one user leaves the host enabled.
            Assert.True(ScopedSdkInstance.IsIapHostEnabled());
            _model.EnablePairing = true;
            Assert.True(_model.EnablePairing);
        }

        [Fact]
        public void ChangingPairingThatWasOffWhenThePanelStartedNeedsARestart()
        {
            // The host is disabled before this model is created, so the model starts with pairing
            // off.
            ScopedSdkInstance.EnableIapHost(false);
            // A second model of the test's own; it is closed in finally, while the constructor's
            // model is closed by Dispose.
            var model = AppModelFactory.CreateModel();
            try
            {
                model.EnablePairing = true;
                // Enabling pairing that was off at start needs a restart.
                Assert.True(model.IsRebootRequired);
            }
            finally
            {
                model.Close();
            }
        }
    }
}
