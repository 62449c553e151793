/*
 * Performs a front end's start-up against a server on localhost, then makes one call each to the
 * entitlement, serial-check, settings and hints code and prints what comes back. The application
 * info, logger, vendor addresses and error handler are all set before Controller.Initialize, so
 * they are in place before any controller or entitlement call. After the calls it waits for the
 * timers and then disposes the controller.
 */
using System;
using System.IO;
using System.Threading;
using talnenia.Common;
using talnenia.Controller;

namespace talnenia.Example
{
    /// <summary>
    /// Does what a front end does at start-up, then makes each of its main calls once and prints
    /// what each gave back. Usage: mono Example.exe PORT (the replacement server's port on localhost).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the host becomes "localhost:8443"; with the argument "9000" it
            // becomes "localhost:9000".
            string host = "localhost:" + (args.Length > 0 ? args[0] : "8443");
            string exe = TalneniaFolderPaths.SystemMechanicExecutableName;

            // SystemMechanic.exe is a key of ApplicationIdList, so this call fills ExecutableName,
            // which the Initialize message prints.
            AppProperties.Instance.SetApplicationInfo(exe);
            Controller.Controller.Logger = new ControllerLogging();
            BackendConstants.BugReport_URL = "https://" + host + "/bugreport";
            BackendConstants.Hints_Toaster_URL = "https://" + host + "/hints";
            EntitlementController.Instance.EntitlementErrorEvent += (sender, e) =>
            {
                foreach (var item in e.Item)
                    Console.WriteLine("  server error: " + item.Key + " = " + item.Value);
            };

            Controller.Controller.Instance.Initialize(exe, true);
            Console.WriteLine("Initialize: started for " + AppProperties.Instance.ExecutableName + ", data in " + TalneniaFolderPaths.AppDataFolder);

            Console.WriteLine("CreateEntitlement(" + host + "):");
            EntitlementController.Instance.CreateEntitlement(host);
            Console.WriteLine("  licence state: " + EntitlementController.LicenseState + ", serial: '" + EntitlementController.SerialNumber + "'");

            // Result blocks this thread until the check completes, and rethrows any failure
            // wrapped in an AggregateException.
            string result = EntitlementController.Instance.CheckSerialNumber("ABCD-EFGH-IJKL", "user@example.org").Result;
            Console.WriteLine("CheckSerialNumber: " + result + " (ActivationErrorCode " + Settings.AppData.ActivationErrorCode + ")");

            Settings.UserData.TimeFrameFrequencyIndex = 3;
            Console.WriteLine("Setting TimeFrameFrequencyIndex written and read back: " + Settings.UserData.TimeFrameFrequencyIndex);

            Console.WriteLine("GetHintsContent: " + Utils.GetHintsContent(ToasterType.Hints));

            Console.WriteLine("Waiting for Initialize's timers...");
            // 65 seconds gives the timers started by Initialize time to fire before Dispose runs.
            Thread.Sleep(65000);
            Console.WriteLine("Log: " + Path.Combine(TalneniaFolderPaths.AppDataFolder, "logs", "ActiveBridge.log"));
            Controller.Controller.Instance.Dispose();
            return 0;
        }
    }
}
