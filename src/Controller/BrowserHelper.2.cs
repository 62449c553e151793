/*
 * Finds the installed Internet Explorer major version in the registry and maps it to an emulation
 * number. It writes that number under two registry bases, with the running application's name as
 * the value name. The other members check whether common browser processes are running, with a
 * fresh lookup on every call.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace talnenia.Controller
{
    public class BrowserHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FixBrowserVersion()
        {
            // For the default application domain, FriendlyName is normally the executable's file
            // name, and this name is what the registry entries are stored under.
            string appName = AppDomain.CurrentDomain.FriendlyName;
            int innerVersion = GetEmbVersion();
            SetValues(ControllerConstants.RESettings, appName, innerVersion);
            // SetValues swallows its own errors, so a failure on the first base does not stop the
            // second write.
            SetValues(ControllerConstants.REHelper, appName, innerVersion);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetEmbVersion()
        {
            int ieVersion = GetInternetExplorerMajorVersion();
            if (ieVersion > 9)
            {
                // Example: version 11 gives 11 * 1000 + 1 = 11001, and 10 gives 10001.
                return ieVersion * 1000 + 1;
            }
            if (ieVersion > 7)
            {
                // Only 8 and 9 reach here: 8 gives 8888 and 9 gives 9999.
                return ieVersion * 1111;
            }
            // Version 7 or lower, or 0 when nothing could be read, falls back to 7000.
            return 7000;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetValues(string BasePath, string appName, int innerVersion)
        {
            try
            {
                // Registry.SetValue creates the key if it is missing and stores an int as a DWORD.
                // Errors such as denied write access are ignored.
                Registry.SetValue(BasePath + ControllerConstants.FEATURE_BROWSER_EMULATION, appName, innerVersion);
            }
            catch (Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetInternetExplorerMajorVersion()
        {
            string path = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Internet Explorer";
            string[] values = new string[4] { "Version", "svcVersion", "svcUpdateVersion", "W2kVersion" };
            int result = 0;
            // The result is the highest major version found among the four values. For example,
            // "9.11.19041" and "11.0.19041" give 9 and 11, so the result is 11.
            for (int i = 0; i < values.Length; i++)
            {
                // A missing value gives the default "0". A missing key makes GetValue return null,
                // which Convert.ToString turns into an empty string; it fails to parse and is
                // skipped.
                string item = Convert.ToString(Registry.GetValue(path, values[i], "0"));
                if (item != null)
                {
                    int num = item.IndexOf('.');
                    // A string with no dot is parsed whole; a dot at position 0 leaves it
                    // unchanged, so it fails to parse.
                    if (num > 0)
                    {
                        item = item.Substring(0, num);
                    }
                    int result2 = 0;
                    if (int.TryParse(item, out result2))
                    {
                        result = Math.Max(result, result2);
                    }
                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Boolean IsProcessRunning(String processName)
        {
            // Split removes any extension, so "chrome.exe" becomes "chrome". The check is true
            // when at least one process with that name exists on the local machine.
            return Process.GetProcessesByName(processName.Split('.')[0]).Count() > 0;
        }

        public static Boolean IsChromeRunning { [MethodImpl(MethodImplOptions.NoInlining)] get => IsProcessRunning("chrome"); }
        public static Boolean IsFireFoxRunning { [MethodImpl(MethodImplOptions.NoInlining)] get => IsProcessRunning("firefox"); }
        public static Boolean IsOperaRunning { [MethodImpl(MethodImplOptions.NoInlining)] get => IsProcessRunning("opera"); }
        public static Boolean IsSafariRunning { [MethodImpl(MethodImplOptions.NoInlining)] get => IsProcessRunning("safari"); }
        public static Boolean IsIERunning { [MethodImpl(MethodImplOptions.NoInlining)] get => IsProcessRunning("iexplore"); }
        public static Boolean IsEdgeRunning { [MethodImpl(MethodImplOptions.NoInlining)] get => IsProcessRunning("msedge"); }
    }
}
