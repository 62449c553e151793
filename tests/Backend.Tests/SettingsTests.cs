/*
 * Exercises the persisted settings stores. Values written through Settings survive a reload, and
 * the undo store behaves as a map keyed by time stamp. A legacy user database file is migrated
 * into a new UserData and then removed, and the app database is rebuilt from a copy placed next to
 * the application. All tests share the backend fixture, so each one resets what it changes
 * (language, entitlement, saved user data) before it ends.
 */
using System;
using System.IO;
using talnenia.Common;
using talnenia.Controller;
using talnenia.Controller.SQLite;
using talnenia.EntitlementDefinitions.Entitlements;
using Xunit;

namespace talnenia.Tests
{
    [Collection("backend")]
    public class SettingsTests
    {
        private readonly BackendFixture fixture;

        public SettingsTests(BackendFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SettingsKeepWhatIsSetAndSurviveAReload()
        {
            // The values must reach storage without an explicit save, because the reloads below
            // replace what is held in memory.
            Settings.UserData.SSCheckForUpdatesIdx = 5;
            Settings.UserData.SSFullScanDateTime = new DateTime(2024, 5, 6, 7, 8, 9);
            // Setting null first and then a text checks that the later value is the one kept after
            // a reload.
            Settings.UserData.ProxyServerTxt = null;
            Settings.UserData.ProxyServerTxt = "proxy.example.org";
            Settings.AppData.Language = "de";
            Settings.ToolData.SOSnapshot = "snapshot";

            Settings.UserData.ReloadData();
            Settings.AppData.ReloadData();
            Assert.Equal(5, Settings.UserData.SSCheckForUpdatesIdx);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), Settings.UserData.SSFullScanDateTime);
            // Reading by name with a null default reaches the same stored value as the typed
            // property.
            Assert.Equal("proxy.example.org", Settings.UserData.GetProperty<string>("ProxyServerTxt", null));
            Assert.Equal("de", Settings.AppData.Language);
            Assert.Equal("snapshot", Settings.ToolData.GetProperty<string>("SOSnapshot", null));
            // Clears the language again so later tests in the collection do not run with it set.
            Settings.AppData.Language = "";
        }

        [Fact]
        public void UndoEntriesAreKeyedByTimeStamp()
        {
            var undo = Settings.UndoData;
            // A second Add with the same time stamp replaces the value instead of adding an entry,
            // so index 0 holds "replaced".
            undo.Add("t1", "first");
            undo.Add("t1", "replaced");
            undo.Add("t2", "second");
            Assert.Equal(Tuple.Create("t1", "replaced"), undo.GetAt(0));
            // An index past the end gives null rather than throwing.
            Assert.Null(undo.GetAt(5));
            Assert.True(undo.Remove("t1"));
            // Remove reports whether the key was present, so removing twice gives true and then
            // false.
            Assert.False(undo.Remove("t1"));

            undo.Clear();
            Assert.Equal(0, undo.Count);
            Assert.Null(undo.GetAt(0));
        }

        [Fact]
        public void TheLegacyUserDatabaseIsMigratedOnce()
        {
            string legacy = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.UserDatabaseName);
            // A legacy file that fails half way is kept, and nothing of it replaces the settings.
            Settings.UserData.DontRunEndIdx = 4;
            Utils.SaveJSONToFile(legacy, new LegacyUserData
            {
                UserSettingsTable = new[]
                {
                    new NameValueColumns { Name = "TimeFrameFrequencyIndex", Value = "3" },
                    new NameValueColumns { Name = "TimeFrameFrequencyIndex", Value = "5" }
                }
            });
            // Constructing a UserData is what runs the migration when the legacy file exists.
            var failed = new Common.UserData();
            Assert.True(File.Exists(legacy));
            Assert.Equal(4, failed.DontRunEndIdx);
            // 6 matches neither legacy value, so not even the first row was applied.
            Assert.Equal(6, failed.TimeFrameFrequencyIndex);

            var scan = new DateTime(2021, 3, 4, 5, 6, 7);
            Utils.SaveJSONToFile(legacy, new LegacyUserData
            {
                UserSettingsTable = new[]
                {
                    new NameValueColumns { Name = "TimeFrameFrequencyIndex", Value = "3" },
                    new NameValueColumns { Name = "SSFullScanDateTime", Value = scan.Ticks.ToString() },
                    new NameValueColumns { Name = "LastAnalyzeRunTime", Value = scan.Ticks.ToString() },
                    new NameValueColumns { Name = "ACLastTimeRunTicks", Value = scan.Ticks.ToString() },
                    new NameValueColumns { Name = "NoSuchSetting", Value = "x" }
                }
            });

            var migrated = new Common.UserData();

            // A successful migration deletes the legacy file, so it runs only once.
            Assert.False(File.Exists(legacy));
            Assert.Equal(3, migrated.TimeFrameFrequencyIndex);
            Assert.Equal(scan, migrated.SSFullScanDateTime);
            // The same ticks under LastAnalyzeRunTime are not carried over, so that setting keeps
            // its default.
            Assert.Equal(DateTime.MinValue, migrated.LastAnalyzeRunTime);
            // ACLastTimeRunTicks keeps the raw tick count rather than a date.
            Assert.Equal(scan.Ticks, migrated.ACLastTimeRunTicks);
            // An unknown name is skipped without failing the rest of the migration.
            Assert.Null(migrated.GetProperty<string>("NoSuchSetting", null));
            // Saves the shared Settings.UserData again after the two separate instances have
            // loaded from the same store.
            Settings.UserData.Save();
        }

        [Fact]
        public void TheAppDBIsSeededFromTheInstallersCopyAndSavedAsCompressedJson()
        {
            // Removes the installer's copy and corrupts the live AppDB file, so neither a valid
            // database nor a seed exists.
            File.Delete(Path.Combine(TalneniaFolderPaths.AppLocation, ControllerConstants.AppDatabaseName));
            File.WriteAllText(fixture.AppDBFile, "not an AppDB");
            AppDBController.Instance.ReloadEntitlement();
            // An unreadable file yields no entitlement data instead of an exception.
            Assert.Null(AppDBController.Instance.EntitlementData);
            AppDBController.Instance.RecreateDB();
            // With no installer copy to seed from, RecreateDB only removes the bad file.
            Assert.False(File.Exists(fixture.AppDBFile));

            AppDBController.Instance.EntitlementData = new EntitlementData { HostUrl = "saved", EntitlementResponse = BackendFixture.Licence() };
            string copy = Path.Combine(TalneniaFolderPaths.AppLocation, ControllerConstants.AppDatabaseName);
            // Writes the entitlement to the installer copy's path, which RecreateDB then seeds the
            // live file from.
            AppDBController.Instance.SaveEntitlementData(copy);
            Assert.Equal("saved", AppDBController.GetEntitlementData(copy).HostUrl);
            AppDBController.Instance.RecreateDB();
            Assert.Equal("saved", AppDBController.Instance.EntitlementData.HostUrl);
            Assert.True(File.Exists(fixture.AppDBFile));
            // Puts back the fixture's entitlement, since EntitlementData now holds the test's own
            // value.
            fixture.Entitle();
        }
    }
}
