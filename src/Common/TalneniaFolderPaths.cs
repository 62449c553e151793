using System;
using System.IO;

namespace talnenia.Common
{
    /// <summary>
    /// Folders and file names shared by the applications. These are mutable static fields, so a
    /// front end or a test can point them elsewhere before the first use.
    /// </summary>
    public static class TalneniaFolderPaths
    {
        public static string CompanyNameFolder = "talnenia";

        /// <summary>
        /// Common application data of the company: settings files, the AppDB and the logs.
        /// </summary>
        public static string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyNameFolder);

        /// <summary>
        /// The running program's folder.
        /// </summary>
        public static string AppLocation = AppDomain.CurrentDomain.BaseDirectory;

        public static string SDKFolderPath = Path.Combine(AppDataFolder, "SDK");

        /// <summary>
        /// The updater, started from the application folder.
        /// </summary>
        public static string ActiveSyncExecutableName = "ActiveSync.exe";

        public static string SystemMechanicExecutableName = "SystemMechanic.exe";
    }
}
