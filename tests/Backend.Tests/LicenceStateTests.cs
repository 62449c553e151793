/*
 * Checks how the controller's static licence properties follow the licence stored through
 * BackendFixture.Entitle. The areas are feature flags and numbers, licence and trial state, serial
 * and product chosen from the entry the application refers to, about-box data, link building, and
 * version comparison against an installed file. Each test stores a licence with the features or
 * entry edits it needs and reads the properties after the reload. Most store the default licence
 * again at the end, so later tests start from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using talnenia.Common;
using talnenia.Controller;
using talnenia.Controller.EntitlementLib;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Entitlements;
using Xunit;

namespace talnenia.Tests
{
    [Collection("backend")]
    public class LicenceStateTests
    {
        private readonly BackendFixture fixture;

        public LicenceStateTests(BackendFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Reads the arguments two at a time, key then value, so they must come in pairs:
        /// Features(LicenseState, 2, AllowTools, "True") gives two entries. A repeated key keeps
        /// its last value.
        /// </summary>
        private static Dictionary<EntitlementFeatureType, object> Features(params object[] pairs)
        {
            var features = new Dictionary<EntitlementFeatureType, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                features[(EntitlementFeatureType)pairs[i]] = pairs[i + 1];
            return features;
        }

        [Fact]
        public void TheStoredEntitlementGivesFeaturesLicenceAndIdentity()
        {
            // LicenseState 2 reads as Expired, AllowTools "True" turns Tools on, and
            // ToasterDisplaySeconds reads 12. SystemMechanic counts as available while
            // PrivacyGuardian and unknown names do not.
            fixture.Entitle(Features(EntitlementFeatureType.AllowTools, "True", EntitlementFeatureType.SM_Version, "1.0",
                                     EntitlementFeatureType.ToasterDisplaySeconds, 12, EntitlementFeatureType.LicenseState, 2,
                                     EntitlementFeatureType.ShowServiceExpired, true));

            Assert.True(EntitlementController.Tools);
            Assert.Equal(12, EntitlementController.ToasterDisplaySeconds);
            Assert.Equal(LicenseState.Expired, EntitlementController.LicenseState);
            Assert.True(EntitlementController.IsServiceExpired);
            Assert.True(EntitlementController.Instance.IsProductAvailable(CommonConstants.SystemMechanic));
            Assert.False(EntitlementController.Instance.IsProductAvailable(CommonConstants.PrivacyGuardian));
            Assert.False(EntitlementController.Instance.IsProductAvailable("Other"));
            // Identity properties come from the application entry that Licence builds.
            Assert.Equal("SM-SERIAL", EntitlementController.SerialNumber);
            Assert.Equal(BackendFixture.SmProductId, EntitlementController.ProductId);
            Assert.Equal("user@example.org", EntitlementController.EmailAddress);
            Assert.Equal("Mechanic", EntitlementController.GetProductName());
            Assert.True(EntitlementController.IsSNValid);
            Assert.True(EntitlementController.IsTrialProductType);
        }

        [Fact]
        public void FeatureValuesParseStrictly()
        {
            // Values must have the expected form: AllowDashboard "1" does not read as true, a
            // non-numeric ToasterDisplaySeconds gives 0, and a feature absent from the licence
            // gives 0 from GetFeatureInt.
            fixture.Entitle(Features(EntitlementFeatureType.AllowDashboard, "1", EntitlementFeatureType.ToasterDisplaySeconds, "abc"));
            Assert.False(EntitlementController.Dashboard);
            Assert.False(EntitlementController.Reports);
            Assert.Equal(0, EntitlementController.ToasterDisplaySeconds);
            Assert.Equal(0, EntitlementController.GetFeatureInt(EntitlementFeatureType.BP_paid));
        }

        [Fact]
        public void RepairStopsAtTheCountLimitAndZeroMeansUnlimited()
        {
            // RepairCount is a shared setting, so its value is saved here and restored in finally.
            int saved = Settings.AppData.RepairCount;
            try
            {
                // With a limit of 3, Repair stays on at a count of 2 and turns off at 3. A limit
                // of 0 sets no cap, but Repair still needs AllowRepair, which the last licence
                // lacks.
                fixture.Entitle(Features(EntitlementFeatureType.AllowRepair, true, EntitlementFeatureType.CheckRepairCountLimit, 3));
                Settings.AppData.RepairCount = 2;
                Assert.True(EntitlementController.Repair);
                Settings.AppData.RepairCount = 3;
                Assert.False(EntitlementController.Repair);

                fixture.Entitle(Features(EntitlementFeatureType.AllowRepair, true, EntitlementFeatureType.CheckRepairCountLimit, 0));
                Assert.True(EntitlementController.Repair);
                fixture.Entitle(Features(EntitlementFeatureType.CheckRepairCountLimit, 0));
                Assert.False(EntitlementController.Repair);
            }
            finally
            {
                Settings.AppData.RepairCount = saved;
            }
        }

        /// <summary>
        /// Stores a licence with the given LicenseState (4 by default) and an expiry daysLeft days
        /// plus one hour away. The extra hour keeps the time spent before a property is read from
        /// taking it below daysLeft whole days.
        /// </summary>
        private void Trial(double daysLeft, int state = 4)
        {
            fixture.Entitle(Features(EntitlementFeatureType.LicenseState, state), app => app.ExpirationDate = DateTime.Now.AddDays(daysLeft).AddHours(1));
        }

        [Fact]
        public void TrialReminderFollowsTheDaysLeftSinceTheSavedTrialStart()
        {
            // SaveTrialStartPeriod stores the current time as ticks text, checked here to within a
            // minute.
            Utils.SaveTrialStartPeriod();
            Assert.True(Math.Abs(new DateTime(long.Parse(Utils.GetSavedTrialStartPeriod())).Subtract(DateTime.Now).TotalMinutes) < 1);

            // With LicenseState 4 the licence is in the trial state. 30 and 7 days left give
            // Orange, 6 gives Red, and 31 gives Off. LicenseState 5 is the expired trial, which
            // reports Expired whatever the days left.
            Trial(20);
            Assert.True(EntitlementController.IsTrialState);
            Assert.Equal(20, EntitlementController.TrialDaysLeft);
            Trial(30);
            Assert.Equal(TrialReminderState.Orange, EntitlementController.TrialReminder);
            Trial(7);
            Assert.Equal(TrialReminderState.Orange, EntitlementController.TrialReminder);
            Trial(6);
            Assert.Equal(TrialReminderState.Red, EntitlementController.TrialReminder);
            Trial(31);
            Assert.Equal(TrialReminderState.Off, EntitlementController.TrialReminder);
            Trial(20, 5);
            Assert.True(EntitlementController.IsTrialExpiredState);
            Assert.Equal(TrialReminderState.Expired, EntitlementController.TrialReminder);
            fixture.Entitle();
        }

        [Fact]
        public void VerifyEntitlementUpdateRaisesItsEvents()
        {
            // Each handler records its event by name, so both the set of events and their order
            // can be compared.
            var raised = new List<string>();
            EventHandler<EventArgs<string>> available = (o, e) => raised.Add("available:" + e.Item);
            EventHandler<EventArgs> expired = (o, e) => raised.Add("expired");
            EventHandler<EventArgs> changed = (o, e) => raised.Add("changed");
            EntitlementController.Instance.EntitlementUpdateAvailableEvent += available;
            EntitlementController.Instance.ProductExpiredEvent += expired;
            EntitlementController.Instance.ProductChangedEvent += changed;
            try
            {
                // With the default licence, only the update-available event fires, carrying the
                // product name.
                fixture.Entitle();
                EntitlementController.Instance.VerifyEntitlementUpdate();
                Assert.Equal(new[] { "available:Mechanic" }, raised);

                raised.Clear();
                // With a new product id and name and LicenseState 5, VerifyEntitlementUpdate
                // raises update-available with the new name, then expired, then changed, in that
                // order.
                fixture.Entitle(Features(EntitlementFeatureType.LicenseState, 5), app => { app.ProductId = Guid.NewGuid(); app.ProductName = "Other"; });
                EntitlementController.Instance.VerifyEntitlementUpdate();
                Assert.Equal(new[] { "available:Other", "expired", "changed" }, raised);
            }
            finally
            {
                EntitlementController.Instance.EntitlementUpdateAvailableEvent -= available;
                EntitlementController.Instance.ProductExpiredEvent -= expired;
                EntitlementController.Instance.ProductChangedEvent -= changed;
                fixture.Entitle();
            }
        }

        [Fact]
        public void SerialAndProductComeFromTheReferredEntryWithTheParentsSerialAsFallback()
        {
            // An empty, invalid serial in the application entry falls back to the parent's serial,
            // and validity follows the parent.
            fixture.Entitle(null, app => { app.SerialNumber = ""; app.IsSNValid = false; });
            Assert.Equal("PARENT-SERIAL", EntitlementController.SerialNumber);
            Assert.True(EntitlementController.IsSNValid);

            // When the application entry refers to the parent's id, the serial and product id come
            // from the parent entry, but the product name is still the application's.
            fixture.Entitle(null, app => app.ReferringAppId = ApplicationConstants.P360_ApplicationId);
            Assert.Equal("PARENT-SERIAL", EntitlementController.SerialNumber);
            Assert.Equal(new Guid(ApplicationConstants.ApplicationIdList["TalneniaCare.exe"].ProductId), EntitlementController.ProductId);
            Assert.Equal("Mechanic", EntitlementController.ProductName);
            fixture.Entitle();
        }

        [Fact]
        public void GetAboutInfoTakesTheBranchOfTheLicence()
        {
            // An expiry ten days and two hours away shows 10 as TimeRemaining and is not ongoing.
            // The expiry date uses the short pattern with the controller's DateTimeFormat.
            DateTime expiry = DateTime.Now.AddDays(10).AddHours(2);
            fixture.Entitle(null, app => app.ExpirationDate = expiry);
            var about = EntitlementController.GetAboutInfo();
            Assert.Equal("10", about.TimeRemaining);
            Assert.Equal("SM-SERIAL", about.SerialNumber);
            Assert.False(about.IsOngoing);
            Assert.Equal(expiry.ToString("d", Controller.Controller.DateTimeFormat), about.ExpiryDate);

            // An expiry sixty years away counts as ongoing. So does an invalid serial, which also
            // sets the licence problem status text.
            fixture.Entitle(null, app => app.ExpirationDate = DateTime.Now.AddYears(60));
            Assert.True(EntitlementController.GetAboutInfo().IsOngoing);

            fixture.Entitle(null, app => app.IsSNValid = false);
            about = EntitlementController.GetAboutInfo();
            Assert.Equal("There is a problem with your product license", about.ServiceStatus);
            Assert.True(about.IsOngoing);

            // A trial whose expiry is the SQL minimum date gives an empty ExpiryDateTicks and the
            // trial status text.
            fixture.Entitle(Features(EntitlementFeatureType.LicenseState, 4), app => app.ExpirationDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value);
            about = EntitlementController.GetAboutInfo();
            Assert.Equal("", about.ExpiryDateTicks);
            Assert.Equal("Trial version", about.ServiceStatus);
            fixture.Entitle();
        }

        [Fact]
        public void GetUrlTakesTheSerialArgumentThenTheProductsThenThePrioritys()
        {
            // With CheckForSerialNumber off, the help link carries the product id, brand id, a
            // fixed pg value, the entry's serial, Guid.Empty for smscanregnid and the app version.
            // Only the part up to bits is checked.
            fixture.Entitle(Features(EntitlementFeatureType.CheckForSerialNumber, false));
            string url = EntitlementController.GetHelpLink();
            Assert.StartsWith("http://www.vendor.example/redirect/process.aspx?p=" + BackendFixture.SmProductId + "&b=0a0b0c0d-0000-4000-8000-000000000001&pg=edfce2e9-20bb-4184-8078-d66241ff6f6a&sn=SM-SERIAL&smscanregnid=" + Guid.Empty + "&appver=1.0.0.0&bits=", url);
            // A serial passed to GetAddTimeLink replaces the stored one in the link.
            Assert.Contains("sn=GIVEN&", EntitlementController.GetAddTimeLink("GIVEN"));

            // With the entry referring to an unknown id and KeyPriority 0, the parent's serial is
            // used and smscanregnid is left empty.
            fixture.Entitle(null, app => { app.ReferringAppId = Guid.NewGuid(); app.KeyPriority = 0; });
            Assert.Contains("sn=PARENT-SERIAL&smscanregnid=&", EntitlementController.GetUrl("page"));
            fixture.Entitle();
        }

        [Fact]
        public void IsNewVersionAvailableComparesVersionsAsNumbers()
        {
            // Copies this test assembly as mechanic.exe and records its folder as InstallLocation
            // under a unique Uninstall key in the 32-bit view. The licence's ProductVersion is
            // compared with that installed file.
            string install = Path.Combine(fixture.Folder, "install");
            Directory.CreateDirectory(install);
            File.Copy(typeof(LicenceStateTests).Assembly.Location, Path.Combine(install, "mechanic.exe"), true);
            string key = "{TEST-" + Guid.NewGuid() + "}";
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var uninstall = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key))
                uninstall.SetValue("InstallLocation", install);
            try
            {
                string product = BackendFixture.SmProductId.ToString();
                // Versions compare as numbers: 1.2.10 counts as newer where text order would place
                // it before 1.2.9. An unknown product name or a missing Uninstall key gives false.
                fixture.Entitle(null, app => app.ProductVersion = "1.2.10");
                Assert.True(EntitlementController.IsNewVersionAvailable("Mechanic", key, product));
                fixture.Entitle(null, app => app.ProductVersion = "1.2.9");
                Assert.False(EntitlementController.IsNewVersionAvailable("Mechanic", key, product));
                Assert.False(EntitlementController.IsNewVersionAvailable("Absent", key, product));
                Assert.False(EntitlementController.IsNewVersionAvailable("Mechanic", "{NO-SUCH-KEY}", product));
            }
            finally
            {
                // Removes the Uninstall key and restores the default licence even when an
                // assertion fails.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    hklm.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key);
                fixture.Entitle();
            }
        }
    }
}
