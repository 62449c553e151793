/*
 * Holds TUD file names, the TUD data folder path and Windows Program Files environment-variable
 * tokens as static members.
 */
using talnenia.Common;
using System.IO;

namespace talnenia.Controller.TUDs
{
    #region TUDConstants
    public class TUDConstants
    {
        #region Public member(s)

        public static string _TUDINI = "TUD.ini";
        public static string _TUDCAB = "TUD.cab";
        public static string _TUDSIZip = "TUDSI.zip";

        public const string _TUDCACHFILE = "TDSSMX.dat";
        public const string _TUDBAKCACHEFILE = "TDSSMX.dat.bak";
        public const string _TUDREQUESTFILE = "TDSREQSMX.dat";
        public const string _INFO_KEY = "INFO_KEY_PLACEHOLDER";
        /// <summary>
        /// Computed once, when the type is first used, from the value of SDKFolderPath at that
        /// moment.
        /// </summary>
        public static string TUDsFolderPath = Path.Combine(TalneniaFolderPaths.SDKFolderPath, "Data");
        public const string _NO_REPONSE_ERROR = "Invalid response from server";
        public const string _PROGRAMFILES_32 = "%programfiles(x86)%";
        public const string _COMMON_PROGRAMFILES_32 = "%commonprogramfiles(x86)%";
        public const string _PROGRAMFILES_64 = "%programfiles%";
        /// <summary>
        /// Windows sets ProgramW6432 and CommonProgramW6432 to the 64-bit folders even in a 32-bit
        /// process, where %programfiles% resolves to the x86 folder.
        /// </summary>
        public const string _PROGRAMFILES_64_CORRECTIVE = "%programw6432%";
        public const string _COMMON_PROGRAMFILES_64 = "%commonprogramfiles%";
        public const string _COMMON_PROGRAMFILES_64_CORRECTIVE = "%commonprogramw6432%";

        #endregion
    }
    #endregion
}
