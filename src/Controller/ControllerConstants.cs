/*
 * Holds names and values shared by the controller: data file names, a netsh command with its
 * arguments, setting keys, table column names, event names, trial day counts and string tool IDs.
 * Every member is a public static field, not a const, so it is read at run time and any code can
 * reassign it.
 */
using talnenia.Common;
namespace talnenia.Controller
{
    public static class ControllerConstants
    {
        public static string SettingsDatabaseName = "Settings.idb";

        public static string ToolDataFileName = "Tooldata.idb";
        public static string AppDataFileName = "AppData.idb";
        public static string UndoFileName = "SafetyNet.idb";
        public static string TeleFileName = "TeleData.idb";
        public static string AppDatabaseName = "AppDB.idb";
        public static string UserDatabaseName = "UserDB.idb";


        public static string HistoryFileName = "History.idb";
        public static string UserHomePageFileName = "Results.idb";

        /// <summary>
        /// The command and argument strings for netsh. The IP reset argument also names the log
        /// file that netsh writes during that reset.
        /// </summary>
        public static string NetshExe = "netsh";
        public static string Socket_Reset = "winsock reset";
        public static string Socket_IPReset = "int ip reset c:\\resetlog.txt";


        public static string Background = "Background";
        public static string BackgroundColor = "BlackBackground";

        public static string TUDsUploadDate = "TUDsUploadDate";

        public static int TudsDefaultFrequency = 7;

        public static string HostUrl = "HostUrl";

        public static string AppSize = "AppSize";

        public static string AppSize_Classic = "Classic";
        public static string AppSize_Modern = "Modern";


        /// <summary>
        /// These strings match the Name, Value and Data property names of the row and table classes
        /// in ProductFileSettings.
        /// </summary>
        public static string Name_Column = "Name";
        public static string Value_Column = "Value";
        public static string Data_Column = "Data";

        public static string SafetyNetPrefix = @"SafetyNet";

        public static int HistoryLimit = 200;  //Limit to UI
        public static string PostUrlRequest = "-postUrlRequest";

        public static string CrossProcessEventName = "CrossProcessEventName";
        public static string SSTrayRTPEvent = "SSTrayRTPEvent";

        /// <summary>
        /// These product-level IDs are six-digit strings numbered in sequence from 100000 to
        /// 100007, apart from the shorter tool IDs further down.
        /// </summary>
        public static string SystemMechanicToolId = "100000";
        public static string AppUpdateToolId = "100001";
        public static string EntitlementToolId = "100002";
        public static string AVDefsToolId = "100003";
        public static string TUDsDefsToolId = "100004";

        public static string SystemShieldToolId = "100005";
        public static string PrivacyGuardianToolId = "100006";
        public static string MalwareKillerToolId = "100007";

        public static int TrialPeriodOrangeDays = 30; //in days
        public static int TrialPeriodRedDays = 7;

        /// <summary>
        /// Verbatim and regular literals give the same strings here because none of them contains a
        /// backslash.
        /// </summary>
        public static string InternetCleanerToolID = @"30";
        public static string WindowsCleanerToolID = @"40";
        public static string RegCleanerToolID = @"60";
        public static string MemoryMechanicToolID = @"140";
        public static string DiskDefragToolID = @"190";

        public static string SecurityOptimizerToolID = "130";
        public static string RepairConnectionToolID = "410";
        public static string NetBoosterToolID = "400";

        public static string StartupOptimizerToolID = "90";
    }
}
