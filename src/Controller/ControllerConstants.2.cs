/*
 * Holds file names, settings keys, column names, tool identifiers and message formats as public
 * static strings and numbers shared across the controller. None of the fields is const or
 * readonly, so any code can reassign them at runtime and every later reader sees the new value.
 */
namespace talnenia.Controller
{
    public static class ControllerConstants
    {
        #region Fields

        public static string SettingsDatabaseName = "settings.sdf";
        public static string ToolDataFileName = "tooldata.json";
        /// <summary>
        /// Controller.Log passes its own copy of this literal when it files a High-priority bug
        /// report, so changing this field does not change that report.
        /// </summary>
        public static string AppDataFileName = "ActiveCareData.json";
        public static string UndoFileName = "undo.json";
        public static string TeleFileName = "tele.json";
        public static string AppDatabaseName = "ActiveCare.db";
        #region User data files

        public static string UserDatabaseName = "user.sdf";
        public static string HistoryFileName = "history.json";

        #endregion

        public static string UserHomePageFileName = "userhomepage.zip";

        #region Socket Message
        public static string NetshExe = "netsh.exe";
        public static string Socket_Reset = "reset";
        public static string Socket_IPReset = "ipreset";
        #endregion


        #region Background related
        public static string Background = "Background";

        public static string BackgroundColor = "BackgroundColor";
        #endregion

        public static string TUDsUploadDate = "TUDsUploadDate";
        public static int TudsDefaultFrequency = 7;

        public static string HostUrl = "hosturl";

        /// <summary>
        /// AppSize is the base key; the Classic and Modern keys add a suffix to it.
        /// </summary>
        public static string AppSize = "AppSize";
        public static string AppSize_Classic = "AppSize_Classic";
        public static string AppSize_Modern = "AppSize_Modern";

        public static string Name_Column = "Name";
        public static string Value_Column = "Value";
        public static string Data_Column = "Data";

        public static string SafetyNetPrefix = "SafetyNet_";
        public static int HistoryLimit = 200;

        /// <summary>
        /// A composite format string with five placeholders, filled in order as Session, TaskId,
        /// Message, Time and TransactionId. string.Format inserts the values as they are, with no
        /// URL encoding.
        /// </summary>
        public static string PostUrlRequest = "Session={0}&TaskId={1}&Message={2}&Time={3}&TransactionId={4}";
        public static string CrossProcessEventName = "MyOnlineWindow_CMDEvent";
        public static string SSTrayRTPEvent = "SS_TRAY_RTP";


        #region Controller Tools Related
        /// <summary>
        /// The ids use a dotted reverse-domain form. The three autodefs ids extend AppUpdateToolId,
        /// so a prefix match on it also matches them.
        /// </summary>
        public static string SystemMechanicToolId = "com.talnenia.systemmechanic";
        public static string AppUpdateToolId = "com.talnenia.onlinesafetynet";
        public static string EntitlementToolId = "com.talnenia.onlinesafetynet.autodefs";
        public static string AVDefsToolId = "com.talnenia.onlinesafetynet.autodefs.RTAV";
        public static string TUDsDefsToolId = "com.talnenia.onlinesafetynet.autodefs.tsas";
        public static string SystemShieldToolId = "com.talnenia.systemshield";
        public static string PrivacyGuardianToolId = "com.talnenia.privacyguardian";
        public static string MalwareKillerToolId = "com.talnenia.malwarekiller";

        public static int TrialPeriodOrangeDays = 30;
        public static int TrialPeriodRedDays = 7;

        public static string InternetCleanerToolID = "com.talnenia.systemmechanic.tool.webcleaner";
        public static string WindowsCleanerToolID = "com.talnenia.systemmechanic.tool.windowscleaner";
        public static string RegCleanerToolID = "com.talnenia.systemmechanic.tool.registrycleaner";
        public static string MemoryMechanicToolID = "com.talnenia.systemmechanic.tool.memorymechanic";
        public static string DiskDefragToolID = "com.talnenia.systemmechanic.tool.diskdefragmenter";
        public static string SecurityOptimizerToolID = "com.talnenia.systemmechanic.tool.securityoptimizer";
        public static string RepairConnectionToolID = "com.talnenia.systemmechanic.tool.internetbooster";
        /// <summary>
        /// This id differs from RepairConnectionToolID only by a trailing 2, so a prefix match on
        /// that id also matches this one; only exact comparison tells them apart.
        /// </summary>
        public static string NetBoosterToolID = "com.talnenia.systemmechanic.tool.internetbooster2";
        public static string StartupOptimizerToolID = "com.talnenia.systemmechanic.tool.startupoptimizer";
        #endregion
        #endregion
    }
}
