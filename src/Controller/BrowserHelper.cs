/*
 * Registers the running executable's name under FEATURE_BROWSER_EMULATION in both the machine and
 * user hives, using a value derived from the highest Internet Explorer version found in the
 * registry. It also reports whether common browsers are running by looking up processes by name.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace talnenia.Controller
{
    public class BrowserHelper
    {
        /// <summary>
        /// The same value is written to both hives. A failed HKEY_LOCAL_MACHINE write is ignored,
        /// and the HKEY_CURRENT_USER write is still attempted.
        /// </summary>
        public static void FixBrowserVersion()
        {
            String appName = AppDomain.CurrentDomain.FriendlyName;
            int ieVer = GetEmbVersion();

            FixBrowserVersion_Internal("HKEY_LOCAL_MACHINE", appName, ieVer);
            FixBrowserVersion_Internal("HKEY_CURRENT_USER", appName, ieVer);
        }

        /// <summary>
        /// For example, version 11 gives 11001, 9 gives 9999 and 8 gives 8888; anything lower,
        /// including 0 when no version is found, gives 7000.
        /// </summary>
        public static int GetEmbVersion() // `Browser Emulation` version
        {
            int ieVersion = GetBrowserVersion();

            if (ieVersion > 9)
                return ieVersion * 1000 + 1;

            if (ieVersion > 7)
                return ieVersion * 1111;
                
            return 7000;
        }

        private static void FixBrowserVersion_Internal(string root, string appName, int ieVer)
        {
            try
            {
                Registry.SetValue(root + @"\Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION", appName, ieVer);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes the number before the first dot of each value and keeps the largest, so
        /// "9.11.19041.0" yields 9. A missing key makes GetValue return null, which
        /// Convert.ToString turns into empty text that fails to parse; if nothing parses, the
        /// result is 0.
        /// </summary>
        private static int GetBrowserVersion()
        {
            string IeKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer";
            string[] Values = { "svcVersion", "svcUpdateVersion", "Version", "W2kVersion" };
            int maxVer = 0;

            for (int i = 0; i < Values.Length; i++)
            {
                string value = Convert.ToString(Registry.GetValue(IeKey, Values[i], "0"));

                if (value != null)
                {
                    var idx = value.IndexOf('.');
                    if (idx > 0)
                    {
                        value = value.Substring(0, idx);
                    }

                    int res = 0;
                    if (Int32.TryParse(value, out res))
                    {
                        maxVer = Math.Max(maxVer, res);
                    }
                }
            }

            return maxVer;
        }

        /// <summary>
        /// GetProcessesByName expects a name without its extension, so everything from the first
        /// dot is dropped: "MicrosoftEdge.exe" becomes "MicrosoftEdge".
        /// </summary>
        private static bool IsProcessRunning(string processName)
        {
            return (Process.GetProcessesByName(processName.Split('.')[0]).Count() > 0);
        }

        public static bool IsChromeRunning { get { return IsProcessRunning("chrome.exe"); } }
        public static bool IsFireFoxRunning { get { return IsProcessRunning("firefox.exe"); } }
        public static bool IsOperaRunning { get { return IsProcessRunning("opera.exe"); } }
        public static bool IsSafariRunning { get { return IsProcessRunning("safari.exe"); } }
        public static bool IsIERunning { get { return IsProcessRunning("iexplore.exe"); } }
        public static bool IsEdgeRunning { get { return IsProcessRunning("MicrosoftEdge.exe"); } }
    }
}
