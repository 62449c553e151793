/*
 * Drives the controller's start-up and process launching against the registry and the fixture's
 * stub, which records each external command line it is asked to run. Initialize registers the app,
 * writes the browser emulation value and starts timers. Those timers run their commands after
 * Initialize returns, so they are polled with WaitFor. The second test launches a shell script to
 * tell a detached start from a waiting one.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using talnenia.Common;
using talnenia.Controller;
using Xunit;

namespace talnenia.Tests
{
    [Collection("backend")]
    public class StartTests
    {
        private readonly BackendFixture fixture;

        public StartTests(BackendFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void InitializeRegistersTheAppFixesBrowserEmulationAndRunsItsTimers()
        {
            fixture.Entitle();
            const string emulation = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
            // Clears the registered app list and this process's emulation value so the test sees
            // Initialize write them fresh; the false argument ignores a value that is already
            // missing.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(ApplicationConstants.AppRegistryRootPath, true))
                root?.DeleteValue("RegisteredApps", false);
            using (var key = Registry.CurrentUser.OpenSubKey(emulation, true))
                key?.DeleteValue(AppDomain.CurrentDomain.FriendlyName, false);
            // A browser version of 11 is set so the emulation value written for it can be checked
            // as 11001; the finally removes it again even if Initialize throws.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer", "svcVersion", "11.0.9600");
            try
            {
                Controller.Controller.Instance.Initialize("SystemMechanic.EXE", true);
            }
            finally
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer", true))
                    key.DeleteValue("svcVersion");
            }

            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(ApplicationConstants.AppRegistryRootPath))
            {
                // The executable name passed in upper case is stored in lower case.
                Assert.Contains("systemmechanic.exe", (string[])root.GetValue("RegisteredApps"));
            }
            Assert.Equal(11001, Registry.GetValue(@"HKEY_CURRENT_USER\" + emulation, AppDomain.CurrentDomain.FriendlyName, null));
            // The first use reads the system's FIPS policy and never turns it off.
            Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + BackendFixture.FipsPolicy, "Enabled", null));

            // The timers call the stub in the background, so these checks poll until the update
            // check and the repeat interval of 1440 minutes, one day, appear.
            Assert.True(BackendFixture.WaitFor(() => fixture.StubCalls().Contains("ActiveSync.exe -app SystemMechanic.exe -checkforupdate -activesync")));
            Assert.True(BackendFixture.WaitFor(() => fixture.StubCalls().Contains("schtasks /Change /TN talneniaActiveSync /RI 1440")));
            string calls = fixture.StubCalls();
            // The daily task runs the updater from the app folder with the app switch and the sync
            // argument.
            Assert.Contains("schtasks /Create /F /SC DAILY /TN talneniaActiveSync /TR \"" + Path.Combine(TalneniaFolderPaths.AppLocation, "ActiveSync.exe") + "\" -app SystemMechanic.exe -activesync", calls);
            Assert.Contains("schtasks /Delete /F /TN talneniaActiveMessenger", calls);
        }

        [Fact]
        public void StartSmartInstallerRunsTheUpdaterAndStartAnAppNeverThrows()
        {
            // The given arguments are appended after the updater's app switch.
            Controller.Controller.Instance.StartSmartInstaller("-example");
            Assert.Contains("ActiveSync.exe -app SystemMechanic.exe -example", fixture.StubCalls());

            string marker = Path.Combine(fixture.Folder, "started-app.txt");
            string script = Path.Combine(fixture.Folder, "app.sh");
            // The script waits a second before writing its arguments to the marker, so a check
            // right after the call shows whether StartAnApp waited.
            File.WriteAllText(script, "#!/bin/sh\nsleep 1\necho \"$@\" > " + marker + "\n");
            BackendFixture.Run("chmod", "+x " + script);
            Controller.Controller.Instance.StartAnApp(script, "one two");
            // Without the wait flag the call returns before the script finishes.
            Assert.False(File.Exists(marker));
            Assert.True(BackendFixture.WaitFor(() => File.Exists(marker) && File.ReadAllText(marker).Trim() == "one two"));
            // With the flag set the call blocks until the script is done, so the marker already
            // holds the new arguments, which overwrote the earlier ones.
            Controller.Controller.Instance.StartAnApp(script, "three", true);
            Assert.Equal("three", File.ReadAllText(marker).Trim());

            // A missing executable must not throw; reaching the end of the test is the check.
            Controller.Controller.Instance.StartAnApp(Path.Combine(fixture.Folder, "missing-app"), "");
        }
    }
}
