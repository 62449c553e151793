using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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

        private static Dictionary<EntitlementFeatureType, object> Features(params object[] pairs)
        {
            var features = new Dictionary<EntitlementFeatureType, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                features[(EntitlementFeatureType)pairs[i]] = pairs[i + 1];
            return features;
        }

        private static T Private<T>(string name, params object[] args)
        {
            var method = typeof(EntitlementController).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return (T)method.Invoke(method.IsStatic ? null : EntitlementController.Instance, args);
        }

        [Fact]
        public void TheStoredEntitlementGivesFeaturesLicenceAndIdentity()
        {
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
            fixture.Entitle(Features(EntitlementFeatureType.AllowTools, " true ", EntitlementFeatureType.AllowDashboard, "1",
                                     EntitlementFeatureType.ToasterDisplaySeconds, "abc"));
            Assert.True(EntitlementController.Tools);
            Assert.False(EntitlementController.Dashboard);
            Assert.False(EntitlementController.Reports);
            Assert.Equal(0, EntitlementController.ToasterDisplaySeconds);
            Assert.Equal(0, EntitlementController.GetFeatureInt(EntitlementFeatureType.BP_paid));
        }

        [Fact]
        public void RepairStopsAtTheCountLimitAndZeroMeansUnlimited()
        {
            int saved = Settings.AppData.RepairCount;
            try
            {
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

        private void Trial(double daysLeft, int state = 4)
        {
            fixture.Entitle(Features(EntitlementFeatureType.LicenseState, state), app => app.ExpirationDate = DateTime.Now.AddDays(daysLeft).AddHours(1));
        }

        [Fact]
        public void TrialReminderFollowsTheDaysLeftSinceTheSavedTrialStart()
        {
            Utils.SaveTrialStartPeriod();
            Assert.True(Math.Abs(new DateTime(long.Parse(Utils.GetSavedTrialStartPeriod())).Subtract(DateTime.Now).TotalMinutes) < 1);

            Trial(20);
            Assert.True(EntitlementController.IsTrialState);
            Assert.Equal(20, EntitlementController.TrialDaysLeft);
            Assert.Equal(TrialReminderState.Orange, EntitlementController.TrialReminder);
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
            var raised = new List<string>();
            EventHandler<EventArgs<string>> available = (o, e) => raised.Add("available:" + e.Item);
            EventHandler<EventArgs> expired = (o, e) => raised.Add("expired");
            EventHandler<EventArgs> changed = (o, e) => raised.Add("changed");
            EntitlementController.Instance.EntitlementUpdateAvailableEvent += available;
            EntitlementController.Instance.ProductExpiredEvent += expired;
            EntitlementController.Instance.ProductChangedEvent += changed;
            try
            {
                fixture.Entitle();
                EntitlementController.Instance.VerifyEntitlementUpdate();
                Assert.Equal(new[] { "available:Mechanic" }, raised);

                raised.Clear();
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
            fixture.Entitle(null, app => { app.SerialNumber = ""; app.IsSNValid = false; });
            Assert.Equal("PARENT-SERIAL", EntitlementController.SerialNumber);
            Assert.True(EntitlementController.IsSNValid);

            fixture.Entitle(null, app => app.ReferringAppId = ApplicationConstants.P360_ApplicationId);
            Assert.Equal("PARENT-SERIAL", EntitlementController.SerialNumber);
            Assert.Equal(new Guid(ApplicationConstants.ApplicationIdList["TalneniaCare.exe"].ProductId), EntitlementController.ProductId);
            Assert.Equal("Mechanic", EntitlementController.ProductName);
            fixture.Entitle();
        }

        [Fact]
        public void GetAboutInfoTakesTheBranchOfTheLicence()
        {
            fixture.Entitle(null, app => app.ExpirationDate = DateTime.Now.AddDays(10).AddHours(2));
            var about = EntitlementController.GetAboutInfo();
            Assert.Equal("10", about.TimeRemaining);
            Assert.Equal("SM-SERIAL", about.SerialNumber);
            Assert.False(about.IsOngoing);
            Assert.Equal(Utils.GetDateString(about.ExpiryDateTicks), about.ExpiryDate);

            fixture.Entitle(null, app => app.ExpirationDate = DateTime.Now.AddYears(60));
            Assert.True(EntitlementController.GetAboutInfo().IsOngoing);

            fixture.Entitle(null, app => app.IsSNValid = false);
            about = EntitlementController.GetAboutInfo();
            Assert.Equal("There is a problem with your product license", about.ServiceStatus);
            Assert.True(about.IsOngoing);

            fixture.Entitle(null, app => { app.ExpirationDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value; app.SerialNumber = ""; });
            typeof(EntitlementController).GetField("m_ParentProductEntitlement", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new EntitlementResponseMessage());
            about = EntitlementController.GetAboutInfo();
            Assert.Equal("", about.ExpiryDateTicks);
            Assert.Equal("Ongoing", about.ServiceStatus);

            fixture.Entitle(Features(EntitlementFeatureType.LicenseState, 4), app => app.ExpirationDate = System.Data.SqlTypes.SqlDateTime.MinValue.Value);
            Assert.Equal("Trial version", EntitlementController.GetAboutInfo().ServiceStatus);
            fixture.Entitle();
        }

        [Fact]
        public void GetUrlTakesTheSerialArgumentThenTheProductsThenThePrioritys()
        {
            fixture.Entitle(Features(EntitlementFeatureType.CheckForSerialNumber, false));
            string url = EntitlementController.GetHelpLink();
            Assert.StartsWith("http://www.vendor.example/redirect/process.aspx?p=" + BackendFixture.SmProductId + "&b=0a0b0c0d-0000-4000-8000-000000000001&pg=edfce2e9-20bb-4184-8078-d66241ff6f6a&sn=SM-SERIAL&smscanregnid=" + Guid.Empty + "&appver=1.0.0.0&bits=", url);
            Assert.Contains("sn=GIVEN&", EntitlementController.GetAddTimeLink("GIVEN"));

            fixture.Entitle(null, app => { app.ReferringAppId = Guid.NewGuid(); app.KeyPriority = 0; });
            Assert.Contains("sn=PARENT-SERIAL&smscanregnid=&", EntitlementController.GetUrl("page"));
            fixture.Entitle();
        }

        [Fact]
        public void IsNewVersionAvailableComparesVersionsAsNumbers()
        {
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
                fixture.Entitle(null, app => app.ProductVersion = "1.2.10");
                Assert.True(EntitlementController.IsNewVersionAvailable("Mechanic", key, product));
                fixture.Entitle(null, app => app.ProductVersion = "1.2.9");
                Assert.False(EntitlementController.IsNewVersionAvailable("Mechanic", key, product));
                Assert.False(EntitlementController.IsNewVersionAvailable("Absent", key, product));
                Assert.False(EntitlementController.IsNewVersionAvailable("Mechanic", "{NO-SUCH-KEY}", product));
            }
            finally
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    hklm.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key);
                fixture.Entitle();
            }
        }

        [Fact]
        public void AnUpdateIsAppliedOnlyWithBothTheCurrentAndTheParentEntry()
        {
            fixture.Entitle();
            DateTime before = Settings.AppData.EntitlementUpdateTime;
            var update = BackendFixture.Licence(null, app => app.ProductName = "Updated");
            update.ProductResponse.RemoveAt(0);
            Private<object>("UpdateCurrentEntitlement", null, new EventArgs<EntitlementResponseMessage>(update));
            Assert.Equal("Mechanic", EntitlementController.ProductName);
            Assert.Equal(before, Settings.AppData.EntitlementUpdateTime);

            var changed = new List<string>();
            EventHandler<EventArgs> handler = (o, e) => changed.Add("changed");
            EntitlementController.Instance.ProductChangedEvent += handler;
            try
            {
                Private<object>("UpdateCurrentEntitlement", null, new EventArgs<EntitlementResponseMessage>(BackendFixture.Licence(null, app => app.ProductName = "Updated")));
            }
            finally
            {
                EntitlementController.Instance.ProductChangedEvent -= handler;
            }
            Assert.Equal("Updated", EntitlementController.ProductName);
            Assert.NotEqual(before, Settings.AppData.EntitlementUpdateTime);
            Assert.Equal(new[] { "changed" }, changed);
            fixture.Entitle();
        }

        [Fact]
        public void IsEntitlementEqualIgnoresEmptyOrForeignEntriesAndComparesFeatures()
        {
            var old = BackendFixture.Licence().ProductResponse[1];
            Func<Action<EntitlementResponseMessage>, bool> equal = change =>
                Private<bool>("IsEntitlementEqual", BackendFixture.Licence(null, app => { app.ExpirationDate = old.ExpirationDate; change(app); }).ProductResponse[1], old);

            Assert.True(equal(app => { }));
            Assert.False(equal(app => app.SerialNumber = "NEW"));
            Assert.False(equal(app => app.Entitlements[0] = new Message { Key = app.Entitlements[0].Key, Data = 99 }));
            Assert.False(equal(app => app.Entitlements.Add(new Message { Key = "AllowTools", Data = true })));
            Assert.True(equal(app => { app.SerialNumber = "NEW"; app.ProductName = ""; }));
            Assert.True(equal(app => { app.SerialNumber = "NEW"; app.ApplicationId = Guid.NewGuid(); }));
        }

        [Fact]
        public void TheMultipleRequestCarriesTheCurrentSerialAndBlanksOnesThatRepeatTheParents()
        {
            fixture.Entitle(null, app => app.SerialNumber = "PARENT-SERIAL");
            var request = Private<EntitlementRequest>("CreateMultipleEntitlementRequest");
            Assert.Equal(2, request.ProductRequest.Count);
            Assert.Equal("PARENT-SERIAL", request.ProductRequest[0].SerialNumber);
            Assert.Equal("", request.ProductRequest[1].SerialNumber);

            fixture.Entitle();
            var current = typeof(EntitlementController).GetField("m_CurrentProductEntitlement", BindingFlags.NonPublic | BindingFlags.Static);
            object entry = current.GetValue(null);
            current.SetValue(null, new EntitlementResponseMessage { ApplicationId = ApplicationConstants.P360_ApplicationId, SerialNumber = "TYPED" });
            try
            {
                request = Private<EntitlementRequest>("CreateMultipleEntitlementRequest");
            }
            finally
            {
                current.SetValue(null, entry);
            }
            Assert.Equal("TYPED", request.ProductRequest[0].SerialNumber);
            Assert.Equal("SM-SERIAL", request.ProductRequest[1].SerialNumber);
        }
    }
}
