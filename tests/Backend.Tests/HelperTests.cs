/*
 * Checks the library's static helpers against the real process environment set up by
 * BackendFixture. The areas are application registration in the 32-bit registry view, hints and
 * toaster pages from the local server, toaster and hide-tool timing kept in settings, and MAC and
 * IP lookup. It also covers date parsing and byte formatting, browser emulation chosen from the
 * Internet Explorer version values, and feedback written by the telemetry controller. Several
 * tests change shared settings, URLs or registry keys and put them back in finally blocks, because
 * every test in the collection sees the same process state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.HockeyApp;
using Microsoft.Win32;
using talnenia.Common;
using talnenia.Controller;
using Xunit;

namespace talnenia.Tests
{
    [Collection("backend")]
    public class HelperTests
    {
        private readonly BackendFixture fixture;

        public HelperTests(BackendFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Reads the RegisteredApps multi-string under the application's root key in the 32-bit
        /// view.
        /// </summary>
        private static string[] RegisteredApps()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var root = hklm.OpenSubKey(ApplicationConstants.AppRegistryRootPath))
                return (string[])root.GetValue("RegisteredApps");
        }

        [Fact]
        public void ApplicationsAreRegisteredOnceUnregisteredAndTakenFromTheLegacyKey()
        {
            // A unique mixed-case name. The assertions look for its lower-case form, which is how
            // the registry list holds it.
            string name = "App-" + Guid.NewGuid().ToString("N") + ".EXE";
            // Registering twice leaves a single entry, and UnRegisterApplication returns the
            // remaining list without the name.
            EntitlementController.Instance.RegisterApplication(name);
            EntitlementController.Instance.RegisterApplication(name);
            Assert.Equal(1, RegisteredApps().Count(a => a == name.ToLower()));
            Assert.DoesNotContain(name.ToLower(), EntitlementController.Instance.UnRegisterApplication(name));
            Assert.DoesNotContain(name.ToLower(), RegisteredApps());

            // Places the name under the legacy key. ReadLegacyRegisterApplication moves it into
            // the current list and removes the legacy key, which the null OpenSubKey confirms.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var legacy = hklm.CreateSubKey(@"Software\talnenia"))
                legacy.SetValue("RegisteredApps", new[] { name });
            EntitlementController.Instance.ReadLegacyRegisterApplication();
            Assert.Contains(name.ToLower(), RegisteredApps());
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                Assert.Null(hklm.OpenSubKey(@"Software\talnenia"));
            // Unregisters the test name so repeated runs leave no entry behind.
            EntitlementController.Instance.UnRegisterApplication(name);
        }

        [Fact]
        public void HintsAndToastersComeFromTheHintsServer()
        {
            // The first reply names type 1 and language en with the current settings. With
            // Language set to fr, the toaster reply names type 2 and fr, and Language is cleared
            // again afterwards.
            fixture.Entitle();
            Assert.Equal("<html><body><p>Hint of type 1 for language en</p></body></html>", Utils.GetHintsContent(ToasterType.Hints));
            Settings.AppData.Language = "fr";
            try
            {
                Assert.Contains("type 2 for language fr", Utils.GetToasterContent(ToasterType.Toaster));
            }
            finally
            {
                Settings.AppData.Language = "";
            }
            string saved = BackendConstants.Hints_Toaster_URL;
            // For a path the server does not serve, the helper returns an empty string. The saved
            // URL is restored even if the assertion fails.
            BackendConstants.Hints_Toaster_URL = "https://" + fixture.Host + "/none";
            try
            {
                Assert.Equal("", Utils.GetHintsContent(ToasterType.Hints));
            }
            finally
            {
                BackendConstants.Hints_Toaster_URL = saved;
            }
        }

        [Fact]
        public void ToasterNextStartAllowsOneToasterABlackout()
        {
            // Starting from DateTime.MinValue, the first call is allowed and moves the next start
            // about three days ahead (checked with a one-minute margin). Calls before that time
            // are refused whatever the argument. Once the stored time is a minute in the past,
            // even a negative argument is allowed.
            Settings.AppData.ToasterNextStartDateTimeString = DateTime.MinValue;
            Assert.True(Utils.ToasterNextStart(60));
            Assert.False(Utils.ToasterNextStart(60));
            Assert.False(Utils.ToasterNextStart(0));
            Assert.InRange(Settings.AppData.ToasterNextStartDateTimeString, DateTime.Now.AddDays(3).AddMinutes(-1), DateTime.Now.AddDays(3).AddMinutes(1));
            Settings.AppData.ToasterNextStartDateTimeString = DateTime.Now.AddMinutes(-1);
            Assert.True(Utils.ToasterNextStart(-5));
        }

        [Fact]
        public void HideToolStoresTheExpiryUnderTheToolsName()
        {
            // Five as the second argument stores an expiry five hours ahead, as ticks text under
            // HideToolExpiryDate_7. With the flag set, 2000 stores "Don't show again" under the
            // Credit-prefixed name, and 0 stores an empty string.
            Utils.HideTool(7, 5, false);
            var until = new DateTime(long.Parse(Settings.UserData.GetProperty<string>("HideToolExpiryDate_7", null)));
            Assert.InRange(until, DateTime.Now.AddHours(5).AddMinutes(-1), DateTime.Now.AddHours(5).AddMinutes(1));
            Utils.HideTool(7, 2000, true);
            Assert.Equal("Don't show again", Settings.UserData.GetProperty<string>("CreditHideToolExpiryDate_7", null));
            Utils.HideTool(7, 0, false);
            Assert.Equal("", Settings.UserData.GetProperty<string>("HideToolExpiryDate_7", null));
        }

        [Fact]
        public void MachineIdentityAndNetworkHelpersReadThisMachine()
        {
            // Expected MAC value: the first up, non-loopback interface's address text as UTF-8
            // bytes, with six zero bytes appended, hashed with SHA-256 and Base64-encoded. A
            // six-byte address prints as 12 hex characters, so 18 bytes are hashed.
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(ni => ni.OperationalStatus == OperationalStatus.Up).ToList();
            string physical = up.First(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback).GetPhysicalAddress().ToString();
            byte[] salted = Encoding.UTF8.GetBytes(physical).Concat(new byte[6]).ToArray();
            Assert.NotEqual("", physical);
            Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(salted)), Utils.GetMACAddress());
            // The IP helper's result must be one of the unicast addresses of an interface that is
            // up.
            Assert.Contains(Utils.GetIPAddress(), up.SelectMany(ni => ni.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()));
        }

        [Fact]
        public void ConvertToDateReadsTextTicksAndCompactDates()
        {
            // null gives the current time; eight digits parse as year, month and day; a long digit
            // string is read as ticks; text in the current culture parses as usual; anything else
            // gives DateTime.MinValue.
            Assert.InRange(Utils.ConvertToDate(null), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(new DateTime(2020, 1, 15), Utils.ConvertToDate("20200115"));
            Assert.Equal(new DateTime(637000000000000000), Utils.ConvertToDate("637000000000000000"));
            Assert.Equal(new DateTime(2021, 2, 3, 4, 5, 6), Utils.ConvertToDate(new DateTime(2021, 2, 3, 4, 5, 6).ToString(CultureInfo.CurrentCulture)));
            Assert.Equal(DateTime.MinValue, Utils.ConvertToDate("not a date"));
            Assert.Equal(DateTimeKind.Unspecified, Utils.DateTimeNow.Kind);
            // With a range of 3, a date three days and 23 hours ago is accepted and one four days
            // ago is rejected.
            Assert.True(Utils.IsDateWithinRange(DateTime.Now.AddDays(-3).AddHours(-23), 3));
            Assert.False(Utils.IsDateWithinRange(DateTime.Now.AddDays(-4), 3));
        }

        [Fact]
        public void FormatBytesPicksTheLargestFittingUnit()
        {
            // null and 0 give empty text. Below 1024 the count is shown in bytes, singular for 1.
            // 1536 is 1.5 KB, written with the current culture's decimal separator as
            // string.Format does.
            Assert.Equal("", Utils.FormatBytes(null));
            Assert.Equal("", Utils.FormatBytes(0));
            Assert.Equal("1 byte", Utils.FormatBytes(1));
            Assert.Equal("1023 bytes", Utils.FormatBytes(1023));
            Assert.Equal(string.Format("{0} KB", 1.5), Utils.FormatBytes(1536));
        }

        [Fact]
        public void TheBrowserEmulationFollowsTheInstalledVersion()
        {
            // svcVersion is read first and Version is the fallback: 11.x gives 11001, 9.10 gives
            // 9999 even with Version 8.0, and an unreadable svcVersion with Version 7.0 gives
            // 7000.
            const string ie = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer";
            try
            {
                Registry.SetValue(ie, "svcVersion", "11.0.9600.1");
                Assert.Equal(11001, BrowserHelper.GetEmbVersion());
                Registry.SetValue(ie, "svcVersion", "9.10");
                Registry.SetValue(ie, "Version", "8.0");
                Assert.Equal(9999, BrowserHelper.GetEmbVersion());
                Registry.SetValue(ie, "svcVersion", "bad");
                Registry.SetValue(ie, "Version", "7.0");
                Assert.Equal(7000, BrowserHelper.GetEmbVersion());
            }
            finally
            {
                // With the Internet Explorer key removed, FixBrowserVersion writes 7000 under
                // FEATURE_BROWSER_EMULATION, in a value named after this process's friendly name.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Internet Explorer", false);
            }
            BrowserHelper.FixBrowserVersion();
            Assert.Equal(7000, Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", AppDomain.CurrentDomain.FriendlyName, null));
        }

        [Fact]
        public void TelemetryPostsFeedbackUnderTheProductsName()
        {
            // Entitle so the product name and email come from the default licence. The feedback
            // file in the current folder is deleted so only this test's messages are read.
            fixture.Entitle();
            string file = Path.Combine(Environment.CurrentDirectory, HockeyClient.FeedbackFileName);
            File.Delete(file);
            var telemetry = new TelemetryController();
            telemetry.SendFeedback("It works", "");
            telemetry.SendFeedback("Again", "other@example.org");

            // Polls for the second message, since writing can finish after SendFeedback returns.
            // An empty email makes From the licence's email, and the subject carries the product
            // name.
            Assert.True(BackendFixture.WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains("Again")));
            string text = File.ReadAllText(file);
            Assert.Contains("Subject: Mechanic Feedback\nFrom: user@example.org\nIt works", text);
            Assert.Contains("From: other@example.org\nAgain", text);
        }
    }
}
