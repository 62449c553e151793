/*
 * Builds and posts bug reports, but only while EntitlementController allows sending them.
 * CreateBugReport caps the exception text at 510 characters and gathers product identity into a
 * ProductInfo, which is serialised to JSON and encrypted. It then builds a plain JSON HeaderInfo
 * with the build, culture, OS and user name, wraps both with the call stack in a ProductBugModel
 * and posts that as JSON. The OS name comes from WMI, with the registry as a fallback. Failures
 * anywhere are swallowed, so reporting cannot break the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Sockets;
using System.Net.NetworkInformation;

using Microsoft.Win32;
using System.Diagnostics;
using System.Management;

using talnenia.Common;

using Newtonsoft.Json;

namespace talnenia.Controller
{
    public static class ProductBugReport
    {
        private static Dictionary<string, int> ExceptionClassList = new Dictionary<string, int>();

        /// <summary>
        /// With ex null, the message becomes the call stack and the header's message is blank.
        /// Otherwise the stack trace is the call stack and the exception message fills
        /// CallstackCRC.
        /// </summary>
        public static void CreateBugReport(Exception ex, string message, string exceptionClass, bool isSilent)
        {
            if (!EntitlementController.SendBugReport)
                return;

            try
            {
                string ExceptionCallStack = "";
                string ExceptionCRC = "";
                if (ex != null)
                {
                    ExceptionCallStack = ex.StackTrace;
                    ExceptionCRC = ex.Message;
                    // Caps apply to the first 510 characters, so a 600-character message keeps
                    // only its first 510.
                    if (!string.IsNullOrEmpty(ExceptionCRC) && ExceptionCRC.Length > 510)
                        ExceptionCRC = ExceptionCRC.Substring(0, 510);
                    // The class gets ":::" plus ex.Source: class Foo with source Bar gives
                    // "Foo:::Bar", and a null source gives "Foo:::".
                    exceptionClass = exceptionClass + ":::" + ex.Source;
                    if (!string.IsNullOrEmpty(exceptionClass) && exceptionClass.Length > 510)
                        exceptionClass = exceptionClass.Substring(0, 510);
                }
                else
                {
                    ExceptionCallStack = message;
                    message = "";
                }

                if (!string.IsNullOrEmpty(message) && message.Length > 510)
                    message = message.Substring(0, 510);

                ProductBugModel pbm = new ProductBugModel();

                ProductInfo productInfo = new ProductInfo();

                string serialNumber = string.Empty;
                string deviceID = string.Empty;
                // A failed identity lookup leaves the empty defaults in place. A missing serial
                // number falls back to the registration token.
                try
                {
                    serialNumber = EntitlementController.SerialNumber;
                    if (string.IsNullOrEmpty(serialNumber))
                    {
                        serialNumber = EntitlementController.RegistrationToken.ToString();
                    }
                    deviceID = Settings.AppData.MACAddress;
                }
                catch
                {
                }

                productInfo.ActivationKey = serialNumber;
                productInfo.InstallationID = deviceID;
                productInfo.ProductCode = EntitlementController.ProductId.ToString();
                // These two license fields are sent as 0 on every report.
                productInfo.LicenseModel = 0;
                productInfo.LicenseState = 0;
                // The email and the product ID are read outside the inner try, so a throw there
                // reaches the outer catch and no report is sent.
                productInfo.UserEmail = EntitlementController.EmailAddress;

                // Only the product info is encrypted. The header and the call stack travel as
                // plain strings inside the outer JSON, and ProcessList is left unset, so it
                // serialises as null.
                string encryptedProductInfo = Utils.EncryptString(JsonConvert.SerializeObject(productInfo));
                string headerInfo = JsonConvert.SerializeObject(new HeaderInfo 
                {
                    Build = Utils.GetCurrentProductVersion(),
                    CallstackCRC = ExceptionCRC,
                    ExceptionMessage = message,
                    ExceptionClass = exceptionClass,
                    Language = System.Globalization.CultureInfo.CurrentUICulture.ToString(),
                    OS = GetOSName(),
                    Silent = isSilent,
                    UserName = Environment.UserName
                });

                pbm.ProductInfo = encryptedProductInfo;
                pbm.HeaderInfo = headerInfo;
                pbm.BugInfo = ExceptionCallStack;
                string bugInfo = JsonConvert.SerializeObject(pbm);

                // Posted with a JSON content type, and any response is ignored.
                Utils.PostToURL(BackendConstants.BugReport_URL, bugInfo, @"application/json");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the Caption of the first Win32_OperatingSystem result. An empty result or a WMI
        /// error falls back to the registry.
        /// </summary>
        private static string GetOSName()
        {
            string name = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (var results = searcher.Get())
                {
                    var objOs = results.OfType<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                    if (objOs != null)
                        name = objOs.ToString();
                }
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(name))
                name = GetOSNameFromRegistry();

            return name;
        }

        /// <summary>
        /// Returns "" when the key or the value is missing or null, or on any error, which includes
        /// a non-string value failing the cast.
        /// </summary>
        private static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key) ?? "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// For example, ProductName "Windows 7 Professional" with CSDVersion "Service Pack 1" gives
        /// "Microsoft Windows 7 Professional Service Pack 1". A name that already starts with
        /// Microsoft gets no prefix, and an empty ProductName gives "".
        /// </summary>
        private static string GetOSNameFromRegistry()
        {
            string ProductName = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string CSDVersion = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            if (ProductName != "")
            {
                return (ProductName.StartsWith("Microsoft") ? "" : "Microsoft ") + ProductName +
                            (CSDVersion != "" ? " " + CSDVersion : "");
            }

            return "";
        }
    }

    #region Bug report
    /// <summary>
    /// The posted wire shape: with Newtonsoft defaults each property name becomes a JSON key.
    /// </summary>
    public class ProductBugModel
    {
        public string ProductInfo { get; set; }
        public string HeaderInfo { get; set; }
        public string BugInfo { get; set; }
        public string ProcessList { get; set; }
    }

    public class ProductInfo
    {
        public string ActivationKey { get; set; }
        public string UserEmail { get; set; }
        public int LicenseModel { get; set; }
        public int LicenseState { get; set; }
        public string InstallationID { get; set; }
        public string ProductCode { get; set; }
    }

    public class HeaderInfo
    {
        public bool Silent { get; set; }
        public string UserName { get; set; }
        public string CallstackCRC { get; set; }
        public string ExceptionClass { get; set; }
        public string ExceptionMessage { get; set; }
        public string Build { get; set; }
        public string Language { get; set; }
        public string OS { get; set; }
    }
    #endregion
}
