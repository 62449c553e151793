/*
 * Checks how the controller's logging routes messages: which ones reach the log file under the app
 * data folder, which go to a replaceable external logger instead, and which exceptions become bug
 * reports in the fixture server's report file. Each test tags its messages with a fresh GUID so it
 * can find its own lines among those left by other tests sharing the backend fixture. Each test
 * also puts back any static switch it changes (debug logging, the external logger, the
 * entitlement), either in a finally block or before its assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using talnenia.Common;
using talnenia.Controller;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Entitlements;
using Xunit;

namespace talnenia.Tests
{
    /// <summary>
    /// Runs in the shared backend collection, so the fixture and the controller's static state are
    /// shared with the other backend test classes, and xUnit does not run these tests alongside
    /// them.
    /// </summary>
    [Collection("backend")]
    public class LoggingTests
    {
        private readonly BackendFixture fixture;

        public LoggingTests(BackendFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Reads the whole log file, or returns empty text when none has been written yet, so a
        /// DoesNotContain check still passes on a fresh folder.
        /// </summary>
        private static string LogText()
        {
            string file = Path.Combine(TalneniaFolderPaths.AppDataFolder, "logs", "ActiveBridge.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Same pattern for the file the fixture server writes posted bug reports to; the later
        /// split on newlines expects one JSON object per line.
        /// </summary>
        private string BugReports()
        {
            return File.Exists(fixture.Server.BugReportFile) ? File.ReadAllText(fixture.Server.BugReportFile) : "";
        }

        [Fact]
        public void LogWritesOnlyHighPriorityDebugOrExceptionMessages()
        {
            // The GUID in N format makes each message unique to this run of the test.
            string id = Guid.NewGuid().ToString("N");
            // Low-priority info is expected to be dropped, while low-priority exceptions and
            // high-priority info are written.
            Controller.Controller.Log("info-low-" + id, LogCategory.Info, LogPriority.Low);
            Controller.Controller.Log("exception-low-" + id, LogCategory.Exception, LogPriority.Low);
            Controller.Controller.Log("info-high-" + id, LogCategory.Info, LogPriority.High);
            // An empty message is expected to be skipped even at high priority in the exception
            // category.
            Controller.Controller.Log("", LogCategory.Exception, LogPriority.High);
            // An exception carrying the disconnect code is expected to keep the whole entry,
            // including its text, out of the log.
            Controller.Controller.Log("wrapped-" + id, new Exception("RPC_E_DISCONNECTED"), LogCategory.Exception, LogPriority.Low);
            // Debug logging lets even low-priority info through; the finally resets it so later
            // tests see the normal filter again.
            Controller.Controller.IsDebugLog = true;
            try
            {
                Controller.Controller.Log("debug-" + id, LogCategory.Info, LogPriority.Low);
            }
            finally
            {
                Controller.Controller.IsDebugLog = false;
            }

            string log = LogText();
            Assert.DoesNotContain("info-low-" + id, log);
            Assert.Contains("exception-low-" + id, log);
            Assert.Contains("info-high-" + id, log);
            Assert.DoesNotContain("wrapped-" + id, log);
            Assert.Contains("debug-" + id, log);
            // A line for the empty message would hold only its time stamp.
            Assert.DoesNotMatch(new Regex(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} *\r?$"), log);
        }

        [Fact]
        public void AnExternalLoggerTakesEveryMessageUnfiltered()
        {
            string id = Guid.NewGuid().ToString("N");
            var received = new List<string>();
            // The delegate records message, category and priority; the expected strings below show
            // the last two as numbers: Exception 1, Info 2, Medium 2, Low 3.
            Controller.Controller.ExternalLogger = (message, category, priority) => { received.Add(message + "/" + category + "/" + priority); return 0; };
            try
            {
                // Low-priority info, which the file filter would drop, must still reach the
                // external logger.
                Controller.Controller.Log("quiet", LogCategory.Info, LogPriority.Low);
                Controller.Controller.Log("external-" + id, LogCategory.Exception, LogPriority.Low);
                // A log call with an exception hands the logger two messages, the given text and
                // the exception's own message, both with the same category and priority.
                Controller.Controller.Log("failed", new Exception("inner"), LogCategory.Exception, LogPriority.Medium);
            }
            finally
            {
                Controller.Controller.ExternalLogger = null;
            }
            Assert.Contains("quiet/2/3", received);
            Assert.Contains("failed/1/2", received);
            Assert.Contains("inner/1/2", received);
            Assert.Contains("external-" + id + "/1/3", received);
            // While an external logger is set, nothing is written to the file.
            Assert.DoesNotContain("external-" + id, LogText());
        }

        [Fact]
        public void ABugReportIsPostedOnlyWhenTheEntitlementAllowsIt()
        {
            string id = Guid.NewGuid().ToString("N");
            // With the entitlement refusing bug reports, CreateBugReport must post nothing.
            fixture.Entitle(new Dictionary<EntitlementFeatureType, object> { { EntitlementFeatureType.SendBugReport, false } });
            ProductBugReport.CreateBugReport(new Exception("refused-" + id), "message", "Class", true);
            Assert.DoesNotContain("refused-" + id, BugReports());

            fixture.Entitle(new Dictionary<EntitlementFeatureType, object> { { EntitlementFeatureType.SendBugReport, true } });
            ProductBugReport.CreateBugReport(new Exception("boom-" + id), "message", "Class", true);
            Controller.Controller.Log("high-" + id, LogCategory.Info, LogPriority.High);
            try
            {
                throw new InvalidOperationException("caught-" + id);
            }
            catch (Exception ex)
            {
                Controller.Controller.Log("logged", ex, LogCategory.Exception, LogPriority.High);
            }
            // Restores the fixture's default entitlement before the assertions, so a failing
            // assertion does not leave bug reports switched on.
            fixture.Entitle();

            // Finds the report line for this exception; if none was posted, Find returns null and
            // the parse fails the test.
            string line = Array.Find(BugReports().Split('\n'), l => l.Contains("boom-" + id));
            var report = JObject.Parse(line);
            // HeaderInfo is itself a JSON string nested inside the report, so it is parsed a
            // second time.
            var header = JObject.Parse((string)report["HeaderInfo"]);
            Assert.Equal("boom-" + id, (string)header["CallstackCRC"]);
            Assert.Equal("message", (string)header["ExceptionMessage"]);
            // ProductInfo is encrypted; once decrypted, it must carry the fixture's activation
            // key, the machine's MAC address as installation ID and the fixture's product ID.
            var product = JObject.Parse(LockBoxFactory.DecryptStringToString((string)report["ProductInfo"], "ENCRYPTION_KEY_PLACEHOLDER"));
            Assert.Equal("SM-SERIAL", (string)product["ActivationKey"]);
            Assert.Equal(Settings.AppData.MACAddress, (string)product["InstallationID"]);
            Assert.Equal(BackendFixture.SmProductId.ToString(), (string)product["ProductCode"]);
            // The high-priority log line written while reports were allowed also appears in the
            // report file.
            Assert.Contains("high-" + id, BugReports());

            // One logged exception posts one report.
            Assert.Single(BugReports().Split('\n'), l => l.Contains("caught-" + id));
        }
    }
}
