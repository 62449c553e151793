namespace talnenia.Common
{
    public static class CommonConstants
    {
        /// <summary>
        /// Updater switches: the application that starts it, and its silent sync mode.
        /// </summary>
        public static string AppExecutableName = "-app";
        public static string ActiveSyncMode = "-activesync";

        /// <summary>
        /// Product names that IsProductAvailable compares with.
        /// </summary>
        public static string SystemMechanic = "SystemMechanic";
        public static string PrivacyGuardian = "PrivacyGuardian";
        public static string MalwareKiller = "MalwareKiller";
    }

    public static class TaskSchedulerConstants
    {
        /// <summary>
        /// Updater switch: look for a newer version of the application.
        /// </summary>
        public static string AppCheckForUpdate = "-checkforupdate";
    }

    /// <summary>
    /// The vendor's addresses. Mutable, so a run can point them at another server.
    /// </summary>
    public static class BackendConstants
    {
        public static string BugReport_URL = "https://www.vendor.example/bugreport";
        public static string Hints_Toaster_URL = "https://www.vendor.example/hints";
    }

    public enum LicenseState
    {
        None = 0,
        Full = 1,
        Expired = 2,
        Keyless = 3,
        Trial = 4,
        TrialExpired = 5
    }

    /// <summary>
    /// Sent by number in the hints request.
    /// </summary>
    public enum ToasterType
    {
        Hints = 1,
        Toaster = 2
    }
}
