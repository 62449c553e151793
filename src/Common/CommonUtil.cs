using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace talnenia.Common
{
    public static class CommonUtil
    {
        private static object LogLockObject = new object();

        /// <summary>
        /// The name of the method that called this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethodName()
        {
            var method = new StackFrame(1).GetMethod();
            return method == null ? "" : method.Name;
        }

        /// <summary>
        /// Appends one timestamped line to logs\fileName under the app data folder. Never throws.
        /// </summary>
        public static void Log(string message, string source, string fileName)
        {
            try
            {
                string folder = Path.Combine(TalneniaFolderPaths.AppDataFolder, "logs");
                lock (LogLockObject)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, fileName),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + source + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the file directly, without a shell, and waits at most waitSeconds for it. A
        /// failure is logged, never thrown.
        /// </summary>
        public static void ExecuteProcess(string fileName, string arguments, bool hidden, int waitSeconds)
        {
            try
            {
                var psi = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = hidden
                };
                using (Process process = Process.Start(psi))
                {
                    process?.WaitForExit(waitSeconds * 1000);
                }
            }
            catch (Exception e)
            {
                Log(fileName + " " + arguments + ": " + e.Message, GetCurrentMethodName(), "ActiveBridge.log");
            }
        }

        public static void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Log(path + ": " + e.Message, GetCurrentMethodName(), "ActiveBridge.log");
            }
        }

        /// <summary>
        /// A value of the application's uninstall key, or "" when the key or the value is absent.
        /// </summary>
        public static string GetUninstallRegistryValue(string uninstallKey, string name)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + uninstallKey))
                {
                    return key?.GetValue(name)?.ToString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The ProductVersion of the executable in the application's install location, or "".
        /// </summary>
        public static string GetExecutableVersion(string uninstallKey, string exeName)
        {
            try
            {
                string installLocation = GetUninstallRegistryValue(uninstallKey, "InstallLocation");
                if (string.IsNullOrEmpty(installLocation) || string.IsNullOrEmpty(exeName))
                    return "";
                string executable = Path.Combine(installLocation, exeName);
                if (!File.Exists(executable))
                    return "";
                return FileVersionInfo.GetVersionInfo(executable).ProductVersion ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
