/*
 * Sets up one shared backend environment for the "backend" test collection. It creates a fresh
 * temporary folder with data and core subfolders, copies the ActiveSync executable from the stubs
 * folder, and starts a local HTTPS server using a certificate made by a script. The bug report and
 * hints URLs are pointed at that server. The constructor seeds the core folder's AppDB with the
 * default licence, writes an unreadable AppDB into the data folder, touches
 * EntitlementController.Instance so the first use runs, and records the activation error code it
 * leaves. Tests change the stored licence through Entitle, which stores a response built by
 * Licence and asks the controller to reload it. Dispose shuts down the controller and the server
 * and removes the FIPS registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using talnenia.Common;
using talnenia.Controller;
using talnenia.Controller.SQLite;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Entitlements;
using talnenia.Stubs;
using Xunit;

namespace talnenia.Tests
{
    /// <summary>
    /// xUnit creates a single BackendFixture for every test class marked [Collection("backend")]
    /// and disposes it after all of them finish. Tests in one collection run one after another, so
    /// the static state set here is not raced within the collection.
    /// </summary>
    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }

    /// <summary>
    /// Starts the library once for the whole test process, as a front end does: the folders point at a
    /// test folder, the stand-ins are put in place, the replacement server runs on localhost, and the
    /// installer's AppDB is the seed copy before the first use.
    /// </summary>
    public class BackendFixture : IDisposable
    {
        /// <summary>
        /// Found once, when the type is first used, by walking up from the test binary folder until
        /// Backend.sln appears. The stubs and server paths below are built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Taken from the application table entry keyed by SystemMechanicExecutableName. Licence
        /// uses both ids for the running application's entry.
        /// </summary>
        public static readonly Guid SmAppId = ApplicationConstants.ApplicationIdList[TalneniaFolderPaths.SystemMechanicExecutableName].ApplicationId;
        public static readonly Guid SmProductId = new Guid(ApplicationConstants.ApplicationIdList[TalneniaFolderPaths.SystemMechanicExecutableName].ProductId);

        /// <summary>
        /// A new GUID in the name keeps each run's files apart from any other run's.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "talnenia-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string DataFolder;
        public readonly string CoreFolder;
        public readonly string StubLog;
        public readonly ReplacementServer Server;
        public readonly string Host;
        /// <summary>
        /// Activation error code left in Settings.AppData right after the first use in the
        /// constructor. The protocol tests expect 403 here.
        /// </summary>
        public readonly int FirstUseActivationCode;
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. Its Enabled value is set to 1 before the first use, and
        /// the key is deleted again in Dispose.
        /// </summary>
        public const string FipsPolicy = @"System\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy";

        public BackendFixture()
        {
            // The folder statics set below must be in place before anything touches the
            // controller, since the AppDB files are read from these folders.
            DataFolder = Path.Combine(Folder, "data");
            CoreFolder = Path.Combine(Folder, "core");
            StubLog = Path.Combine(Folder, "stub-calls.log");
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(CoreFolder);
            TalneniaFolderPaths.AppDataFolder = DataFolder;
            TalneniaFolderPaths.AppLocation = CoreFolder;

            // Copies the ActiveSync program into the core folder under ActiveSyncExecutableName,
            // then marks the copy executable with chmod.
            File.Copy(Path.Combine(Root, "stubs", "bin", "ActiveSync.exe"), Path.Combine(CoreFolder, TalneniaFolderPaths.ActiveSyncExecutableName));
            Run("chmod", "+x " + Path.Combine(CoreFolder, TalneniaFolderPaths.ActiveSyncExecutableName));
            // Stub programs are told to log their calls to this file, which StubCalls reads back.
            // Prepending stubs/bin to PATH with a colon separator puts those programs ahead of
            // system ones.
            Environment.SetEnvironmentVariable("TALNENIA_STUB_LOG", StubLog);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

            // Run waits for make-cert.sh to exit, so cert/localhost.pfx exists before the server
            // is created with it.
            Run("bash", Path.Combine(Root, "stubs", "server", "make-cert.sh"));
            Server = new ReplacementServer(0, Path.Combine(Root, "stubs", "server", "cert", "localhost.pfx"), Folder);
            Server.Start();
            // Host is built from Server.Port, read only after Start; Licence and Entitle store it
            // as the AppDB's HostUrl.
            Host = "localhost:" + Server.Port;
            // HelperTests swaps Hints_Toaster_URL temporarily and puts this value back.
            BackendConstants.BugReport_URL = "https://" + Host + "/bugreport";
            BackendConstants.Hints_Toaster_URL = "https://" + Host + "/hints";

            // Application identity and the controller logger are set before the first use of
            // EntitlementController below.
            AppProperties.Instance.SetApplicationInfo(TalneniaFolderPaths.SystemMechanicExecutableName);
            Controller.Controller.Logger = new ControllerLogging();

            // The installer's copy is the seed; the one in the data folder is unreadable, so the
            // first use replaces it from the seed.
            Utils.SaveJSONToFile(Path.Combine(CoreFolder, ControllerConstants.AppDatabaseName), new EntitlementData { EntitlementResponse = Licence(), HostUrl = Host });
            File.WriteAllText(Path.Combine(DataFolder, ControllerConstants.AppDatabaseName), "not an AppDB");

            // Written before the first use; Dispose deletes the whole FipsAlgorithmPolicy key
            // afterwards.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + FipsPolicy, "Enabled", 1);
            // Reading Instance performs the first use, which replaces the unreadable data-folder
            // AppDB from the seed. The error code it stores is captured on the next line, before
            // any test can overwrite it.
            var first = EntitlementController.Instance;
            FirstUseActivationCode = Settings.AppData.ActivationErrorCode;
        }

        /// <summary>
        /// The data-folder AppDB, the file Entitle overwrites and the controller reloads.
        /// </summary>
        public string AppDBFile { get { return Path.Combine(DataFolder, ControllerConstants.AppDatabaseName); } }

        /// <summary>
        /// A licence for the running application (under the parent application), holding these
        /// features on top of the start-up ones.
        /// </summary>
        public static EntitlementResponseMessage Licence(Dictionary<EntitlementFeatureType, object> features = null, Action<EntitlementResponseMessage> product = null)
        {
            // Start-up features that every licence carries. Caller entries override these by key:
            // passing LicenseState 5 replaces the 1 here, and new keys are simply added.
            var all = new Dictionary<EntitlementFeatureType, object>
            {
                { EntitlementFeatureType.EntitlementIntervalSeconds, 1 },
                { EntitlementFeatureType.EntToAppUpdtSecs, 1 },
                { EntitlementFeatureType.AccountMaintenanceFrequency, 24 },
                { EntitlementFeatureType.EntitlementEntitlementTTL, 24 },
                { EntitlementFeatureType.LicenseState, 1 },
                { EntitlementFeatureType.CheckForSerialNumber, true }
            };
            if (features != null)
                foreach (var f in features)
                    all[f.Key] = f.Value;

            // Each feature becomes a Message keyed by the enum name, so
            // EntitlementFeatureType.LicenseState gives the key "LicenseState".
            var messages = new List<Message>();
            foreach (var f in all)
                messages.Add(new Message { Key = f.Key.ToString(), Data = f.Value });

            // Parent entry under P360_ApplicationId, with its own product id and serial.
            // LicenceStateTests expect this serial when the application's entry has none or refers
            // to this entry.
            var parent = new EntitlementResponseMessage
            {
                ApplicationId = ApplicationConstants.P360_ApplicationId,
                ReferringAppId = ApplicationConstants.P360_ApplicationId,
                ProductId = new Guid(ApplicationConstants.ApplicationIdList["TalneniaCare.exe"].ProductId),
                SerialNumber = "PARENT-SERIAL",
                IsSNValid = true,
                ProductName = "Parent",
                ProductVersion = "1.0.0"
            };
            // Entry for the running application. ExpirationDate is 100 days from the moment of the
            // call, so the default licence does not run out during a test run.
            var app = new EntitlementResponseMessage
            {
                ApplicationId = SmAppId,
                ReferringAppId = SmAppId,
                ProductId = SmProductId,
                BrandId = new Guid("0a0b0c0d-0000-4000-8000-000000000001"),
                SerialNumber = "SM-SERIAL",
                EmailAddress = "user@example.org",
                ProductName = "Mechanic",
                ProductVersion = "1.2.9",
                IsSNValid = true,
                KeyPriority = 1,
                ExpirationDate = DateTime.Now.AddDays(100),
                Entitlements = messages
            };
            // The callback edits only this entry, after all defaults are set, so a test can change
            // one field (expiry, serial, referring id) and keep the rest.
            product?.Invoke(app);
            // The outer response shares the same feature list object at top level, and lists the
            // parent before the application under ProductResponse.
            return new EntitlementResponseMessage
            {
                ApplicationId = SmAppId,
                Entitlements = messages,
                ProductResponse = new List<EntitlementResponseMessage> { parent, app }
            };
        }

        /// <summary>
        /// Stores this licence in the AppDB and has the controller reload it, as an update does.
        /// </summary>
        public void Entitle(Dictionary<EntitlementFeatureType, object> features = null, Action<EntitlementResponseMessage> product = null)
        {
            // After the AppDB file is rewritten, AutoUpdateEntitlement makes the controller pick
            // it up. Tests that change the licence call Entitle() again at the end, so later tests
            // see the defaults.
            Utils.SaveJSONToFile(AppDBFile, new EntitlementData { EntitlementResponse = Licence(features, product), HostUrl = Host });
            EntitlementController.Instance.AutoUpdateEntitlement();
        }

        public string StubCalls()
        {
            // Returns empty text until the log file exists.
            return File.Exists(StubLog) ? File.ReadAllText(StubLog) : "";
        }

        /// <summary>
        /// Waits up to ten seconds for the condition.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms. The condition is checked before each timeout check, so it is
            // tested once more just before giving up.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static void Run(string file, string args)
        {
            // Starts the program without the shell and blocks until it exits; the exit code is not
            // read.
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        private static string FindRoot()
        {
            // Climbs parent folders from the test binary folder until one holds Backend.sln.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // Shuts down the controller before stopping the server, then deletes the FIPS key. The
            // false argument means a key that is already gone raises no error.
            Controller.Controller.Instance.Dispose();
            Server.Stop();
            Registry.LocalMachine.DeleteSubKeyTree(FipsPolicy, false);
        }
    }
}
