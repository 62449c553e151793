/*
 * Holds file names, environment variable tokens and the TUD folder path. The class is partial, and
 * TUDFolder comes from another part of it.
 */
using System.IO;
using System.Runtime.CompilerServices;
using talnenia.Common;

namespace talnenia.Controller.TUDs
{
    public partial class TUDConstants
    {
        public const string _TUDCACHFILE = "TDSSMX.dat";
        public static string _TUDINI = "interop_sdk.ini";
        public static string _TUDCAB = "TDSSMX.cab";
        public static string _TUDSIZip = "interop_sdk.7z";
        /// <summary>
        /// The backup name is the cache file name plus ".bak".
        /// </summary>
        public const string _TUDBAKCACHEFILE = "TDSSMX.dat.bak";
        public const string _TUDREQUESTFILE = "TDSREQSMX.dat";
        public const string _INFO_KEY = "<INFO_KEY_PLACEHOLDER>";


        public const string _NO_REPONSE_ERROR = "Invalid response from server";

        public const string _PROGRAMFILES_32 = "%programfiles(x86)%";
        public const string _COMMON_PROGRAMFILES_32 = "%commonprogramfiles(x86)%";
        public const string _PROGRAMFILES_64 = "%programfiles%";
        /// <summary>
        /// In a 32-bit process %programfiles% expands to the x86 folder, while %ProgramW6432%
        /// always names the 64-bit one, hence the corrective pairs.
        /// </summary>
        public const string _PROGRAMFILES_64_CORRECTIVE = "%programw6432%";
        public const string _COMMON_PROGRAMFILES_64 = "%commonprogramfiles%";
        public const string _COMMON_PROGRAMFILES_64_CORRECTIVE = "%commonprogramw6432%";

        /// <summary>
        /// Computed once, when the class's static fields are initialized.
        /// </summary>
        public static string TUDsFolderPath = Path.Combine(TalneniaFolderPaths.SDKFolderPath, TUDConstants.TUDFolder);
    }
}
