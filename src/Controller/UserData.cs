/*
 * Holds the key names for user-setting rows and the classes that carry those rows.
 * UserDataTableColumns gives each setting the string stored as its key, and UserData and UndoData
 * group NameValueColumns arrays into tables. UndoData can also write itself as JSON into the
 * application data folder.
 */
namespace talnenia.Controller
{
    using System;
    using System.IO;

    using talnenia.Common;

    // Developer Note: When adding new entries please add a Static Property with its column name here first.
    public static class UserDataTableColumns
    {
        /// <summary>
        /// Every member is a public static field, not const or readonly, so any code can reassign
        /// it and change the key that all later lookups use. Each value matches its field name,
        /// except SaveUndo.
        /// </summary>
        public static string HideToolExpiryDate = "HideToolExpiryDate";
        public static string CreditHideToolExpiryDate = "CreditHideToolExpiryDate";

        public static string ToolID = "ToolID";
        public static string ToolName = "ToolName";
        
        public static string ItemsCount = "ItemsCount";
        public static string Type = "Type";
        public static string TimeStamp = "TimeStamp";
        public static string ActionDescr = "ActionDescr";
        public static string LastAnalyzeRunTime = "LastAnalyzeRunTime";

        public static string SMAVMonitor = "SMAVMonitor";
        public static string SMFirewallMonitor = "SMFirewallMonitor";

        /// <summary>
        /// ProxyPassword and ProxyPasswordTxt hold different strings, so they are two separate keys
        /// and not two names for one stored value.
        /// </summary>
        public static string ProxyPassword = "ProxyPassword";
        public static string AutoDetectProxyIsChecked = "AutoDetectProxyIsChecked";
        public static string DontUseProxyIsChecked = "DontUseProxyIsChecked";
        public static string UseSpecificProxyIsChecked = "UseSpecificProxyIsChecked";
        public static string ProxyRequiresAuthenticationChecked = "ProxyRequiresAuthenticationChecked";
        public static string ProxyServerTxt = "ProxyServerTxt";
        public static string ProxyPortTxt = "ProxyPortTxt";
        public static string ProxyUserNameTxt = "ProxyUserNameTxt";
        public static string ProxyPasswordTxt = "ProxyPasswordTxt";
        
        public static string IsPCCleanupRegistry = "IsPCCleanupRegistry";
        public static string IsPCCleanupInternet = "IsPCCleanupInternet";
        public static string IsPCCleanupWindows = "IsPCCleanupWindows";
        public static string IsOptimizeStartup = "IsOptimizeStartup";
        public static string IsOptimizeSystemDrive = "IsOptimizeSystemDrive";

        public static string ShowProgressACRepairs = "ShowProgressACRepairs";
        public static string ShowProgressACAnalysis = "ShowProgressACAnalysis";

        /// <summary>
        /// Casing differs between entries, as in DontRunBetweenCheckbox and
        /// DontRunOnBatteryCheckBox, and it is part of each key, so each must be kept exactly as
        /// written.
        /// </summary>
        public static string DontRunBetweenCheckbox = "DontRunBetweenCheckbox";
        public static string DontRunEndIdx = "DontRunEndIdx";
        public static string DontRunStartIdx = "DontRunStartIdx";
        public static string TimeFrameFrequencyIndex = "TimeFrameFrequencyIndex";
        public static string ACLastTimeRunTicks = "ACLastTimeRunTicks";

        public static string DontRunOnBatteryCheckBox = "DontRunOnBatteryCheckBox";
        public static string WakeACCheckbox = "WakeACCheckbox";

        public static string PromptBeforeRepair = "PromptBeforeRepair";
        public static string DisplaySummaryAfterRepair = "DisplaySummaryAfterRepair";

        /// <summary>
        /// Unlike the other entries, the value ends with an underscore that the field name lacks,
        /// giving "SaveUndo_".
        /// </summary>
        public static string SaveUndo = "SaveUndo_";
        public static string ShowHintsAndTips = "ShowHintsAndTips";
        public static string DisplayDesktopMessages = "DisplayDesktopMessages";

        public static string InternetFilesDelete = "InternetFilesDelete";
        public static string InternetFilesIncinerate = "InternetFilesIncinerate";

        public static string AutoExcludeRegistry = "AutoExcludeRegistry";
        public static string JunkFilePatternsPattern = "JunkFilePatternsPattern";
        public static string JunkFilePatternsDescription = "JunkFilePatternsDescription";

        public static string InternetJunkCannotCleanOverlayDontPromptAgain = "InternetJunkCannotCleanOverlayDontPromptAgain";
        public static string RestoreDontPromptAgainChecked = "RestoreDontPromptAgainChecked";
        public static string DeleteDontPromptAgainChecked = "DeleteDontPromptAgainChecked";

        public static string ShowInstallSystemShieldDialog = "ShowInstallSystemShieldDialog";
        public static string SSUseArtificialIntelligenceIsChecked = "SSUseArtificialIntelligenceIsChecked";
        public static string SSDisplayMessageInfectionFoundIsChecked = "SSDisplayMessageInfectionFoundIsChecked";
        public static string SSStartSSAtStartupIsChecked = "SSStartSSAtStartupIsChecked";
        public static string SSShowStatusIconInTrayIsChecked = "SSShowStatusIconInTrayIsChecked";
        /// <summary>
        /// The spelling Progrsss appears in both the name and the value; changing the string would
        /// change the key under which existing rows are found.
        /// </summary>
        public static string SSShowProgrsssDuringAVUpdatesIsChecked = "SSShowProgrsssDuringAVUpdatesIsChecked";
        public static string SSAutoDownloadDefs = "SSAutoDownloadDefs";
        public static string SSFirstActionComboBoxIdx = "SSFirstActionComboBoxIdx";
        public static string SSSecondActionComboBoxIdx = "SSSecondActionComboBoxIdx";
        public static string SSThirdActionComboBoxIdx = "SSThirdActionComboBoxIdx";
        public static string SSFourthActionComboBoxIdx = "SSFourthActionComboBoxIdx";
        public static string SSCheckForUpdatesIdx = "SSCheckForUpdatesIdx";
        public static string SSSelectedDrivesList = "SSSelectedDrivesList";
        public static string SSFullScanDateTime = "SSFullScanDateTime";
        public static string AVEngineGUID = "AVEngineGUID";
        public static string DSFinalConfirmationOverlayDontPromptAgainChecked = "DSFinalConfirmationOverlayDontPromptAgainChecked";

        public static string SOSnapshot = "SOSnapshot";

        public static string PostUrlRequest = "PostUrlRequest";
        public static string PostUrlResponse = "PostUrlResponse";

        public static string TUDsDownloadDate = "TUDsDownloadDate";
        public static string ToasterDisplayDate = "ToasterDisplayDate";
    }

    /// <summary>
    /// Each table is an array of name/value rows, and these auto-properties stay null until a
    /// caller assigns them.
    /// </summary>
    public class UserData
    {
        public NameValueColumns[] StartupOptimizerKeepOnTable { get; set; }

        public NameValueColumns[] UserSettingsTable { get; set; }

        public NameValueColumns[] ActiveCareInternetTools { get; set; }
        public NameValueColumns[] ActiveCareWindowsTools { get; set; }
    }

    /// <summary>
    /// SaveData hands this whole object to the serializer, so the file reflects RegistrySafetyNet
    /// as it stands at the moment of the call.
    /// </summary>
    public class UndoData
    {
        public NameValueColumns[] RegistrySafetyNet { get; set; }

        /// <summary>
        /// The path is AppProperties.Instance.AppDataFolder joined with
        /// ControllerConstants.UndoFileName, so AppProperties.Instance must be set before this
        /// call, or reading the folder from it throws.
        /// </summary>
        public void SaveData()
        {
            Utils.SaveJSONToFile(Path.Combine(AppProperties.Instance.AppDataFolder,
                ControllerConstants.UndoFileName), this);
        }
    }
}
