/*
 * Gathers machine and environment facts, stores small pieces of state, and prepares requests for a
 * backend that returns hint and toaster content. A machine identifier comes from the registry's
 * MachineGuid or, failing that, from a Base64 SHA-256 hash of a network adapter address or of BIOS
 * manufacturer and serial. Toaster scheduling and tool hiding write expiry times into settings,
 * while hint content is fetched by building an XML request, encrypting it and posting it. JSON
 * files round-trip through StringCompressor, which gzips and Base64-encodes text behind a length
 * prefix, and SystemInfo turns WMI queries into JSON. Most methods log exceptions through
 * Controller.Log and return an empty or default value instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Xml.XPath;
using talnenia.Common;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Net.Sockets;
using talnenia.EntitlementDefinitions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.IO.Compression;
using talnenia.Resources;
using System.Security.Permissions;

namespace talnenia.Controller
{
    /// <summary>
    /// Static helpers shared by the controller; they keep no per-call state apart from the save
    /// lock and the constant tables declared below.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// To get the current DateTime
        /// </summary>
        public static DateTime DateTimeNow
        {
            get
            {
                // The tick count is turned into a string and passed through ConvertToDate. A
                // normal date parse is tried there first, and a numeric string longer than ten
                // characters that does not parse as a date is read back as ticks, so this yields
                // the current local time.
                return ConvertToDate(DateTime.Now.Ticks.ToString());
            }
        }

        private static object LockObject = new object();
        /// <summary>
        /// Serialises file writes in SaveJSONToFile across threads of this process; one lock is
        /// shared by every file name.
        /// </summary>
        private static object SaveLockObject = new object();
        private static long OneKb = 1024;
        private static long OneMb = OneKb * 1024;
        private static long OneGb = OneMb * 1024;
        private static long OneTb = OneGb * 1024;
        private static long OnePb = OneTb * 1024;
        /// <summary>
        /// Thresholds for FormatBytes. The trailing 2 and 1 split the sub-kilobyte range, so a size
        /// of exactly 1 matches its own format entry while 2 to 1023 match the one before it.
        /// </summary>
        private static long[] ByteSizes = new long[]
        {
            OnePb, OneTb, OneGb, OneMb, OneKb, 2, 1
        };
        /// <summary>
        /// Registry value name under which the encrypted trial start ticks are written and read.
        /// </summary>
        private static string TrialTimeStamp = "tts";

        /// <summary>
        /// To get the Network MacAddress of the machine, except Bluetooth, loopback.
        /// </summary>
        private static string GetNetworkMACAddress()
        {
            // Stays empty only when both lookups fail; a WMI query that finds no adapter leaves
            // null, which GetMACAddress treats the same as empty.
            string networkMacAddress = string.Empty;
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration where IPEnabled=true");
                // Picks the IP-enabled adapter that sorts first by IPConnectionMetric, so the
                // lowest route metric wins.
                networkMacAddress = (from ManagementObject mo in mos.Get().Cast<ManagementObject>().OrderBy(o => o["IPConnectionMetric"])
                                     select mo["MACAddress"].ToString()).FirstOrDefault();
            }
            catch
            {
                try
                {
                    // Reached only if the WMI path throws; this fallback takes operational,
                    // non-loopback interfaces and prefers the highest reported speed.
                    // PhysicalAddress.ToString gives the address as hex digits without separators.
                    networkMacAddress = (from ni in NetworkInterface.GetAllNetworkInterfaces().Where(ni => (ni != null && ni.OperationalStatus == OperationalStatus.Up &&
                                                                                    !(ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)))
                                         orderby ni.Speed descending
                                         select ni).First().GetPhysicalAddress().ToString();
                    return networkMacAddress;
                }
                catch (Exception e)
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
                }
            }
            return networkMacAddress;
        }

        /// <summary>
        /// To save the Trial start time.
        /// </summary>
        public static void SaveTrialStartPeriod()
        {
            // The raw value is the tick count as a decimal string; GetSavedTrialStartPeriod
            // returns this same string after decryption.
            string currentTime = DateTime.Now.Ticks.ToString();
            try
            {
                Guid applicationID = AppProperties.Instance.ApplicationId;
                currentTime = LockBoxFactory.EncryptStringToString(currentTime);
                // First throws when no entry matches the current application id; the catch below
                // logs it and nothing is written.
                ApplicationInfo appInfo = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(applicationID)).First();
                // The 32-bit registry view is used here and in GetSavedTrialStartPeriod, so both
                // reach the same key on 64-bit Windows.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // The key is opened writable and is not created; if it does not exist the
                    // value is silently skipped.
                    using (RegistryKey key = baseKey.OpenSubKey(appInfo.TalneniaRegistryPath, true))
                    {
                        if (key != null)
                        {
                            key.SetValue(TrialTimeStamp, currentTime);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
        }

        /// <summary>
        /// To get the Trial start Time.
        /// </summary>
        public static string GetSavedTrialStartPeriod()
        {
            // Returns the decrypted tick string, or an empty string when the key, the value or the
            // application entry is missing or any step throws.
            try
            {
                Guid applicationID = AppProperties.Instance.ApplicationId;
                string result = string.Empty;
                ApplicationInfo appInfo = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(applicationID)).First();
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(appInfo.TalneniaRegistryPath))
                    {
                        if (key != null && key?.GetValue(TrialTimeStamp) != null)
                        {
                            result = key?.GetValue(TrialTimeStamp).ToString();
                            if (!string.IsNullOrEmpty(result))
                            {
                                result = LockBoxFactory.DecryptStringToString(result);
                                return result;
                            }
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
                return string.Empty;
            }
        }

        /// <summary>
        /// To get the MachineGuid, if MachineGuid fails to fetch then call to  GetMACAddress().
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                // The default view is used here, unlike the 32-bit view used for the trial
                // timestamp.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        if (key != null && key?.GetValue("MachineGuid") != null)
                        {
                            return key?.GetValue("MachineGuid").ToString();
                        }
                    }
                }
                // Without a MachineGuid value the hashed adapter or BIOS identifier becomes the
                // machine id, so the id format differs between the two paths.
                return GetMACAddress();
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
                return GetMACAddress();
            }
        }

        /// <summary>
        /// To get the Mac address using WMI class.
        /// </summary>
        private static string GetWMIMACAddress()
        {
            // Builds "Manufacturer:SerialNumber" for each BIOS object from Win32_BIOS, appended
            // back to back; a null property converts to an empty string.
            StringBuilder sb = new StringBuilder();
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
                foreach (ManagementObject managementObj in mos.Get())
                {
                    object value = managementObj["Manufacturer"];
                    sb.Append(Convert.ToString(value));
                    sb.Append(':');
                    value = managementObj["SerialNumber"];
                    sb.Append(Convert.ToString(value));
                }
                // The unhashed identifier is written to the log at Info level before any hashing.
                Controller.Log("WMI MacAddress : " + sb.ToString(), LogCategory.Info, LogPriority.None);
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
            return sb.ToString();
        }

        /// <summary>
        /// To the get the Mac Address
        /// </summary>
        public static string GetMACAddress()
        {
            string macAddress = string.Empty;
            StringBuilder macAddrStr = new StringBuilder();
            try
            {
                // Appending a null result adds nothing, so a failed WMI lookup leads into the BIOS
                // fallback on the next check.
                macAddrStr.Append(GetNetworkMACAddress());
                if (macAddrStr == null || macAddrStr.Length <= 0)
                {
                    macAddrStr.Append(GetWMIMACAddress());
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
                macAddrStr.Append(GetWMIMACAddress());
            }
            if (macAddrStr != null)
            {
                // The chosen identifier text is hashed as UTF-8 together with the six salt bytes
                // below.
                byte[] originalStream = Encoding.UTF8.GetBytes(macAddrStr.ToString());
                byte[] saltValue = { 0, 0, 0, 0, 0, 0 };

                try
                {
                    // SHA-256 gives 32 bytes, which Base64-encode to a 44-character string; if
                    // hashing throws the method returns an empty string.
                    macAddress = Convert.ToBase64String(GenerateSaltedHash(originalStream, saltValue));
                }
                catch (Exception e)
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Return the salted Hash
        /// </summary>
        private static byte[] GenerateSaltedHash(byte[] toHashText, byte[] salt)
        {
            // Builds one buffer of the input bytes followed by the salt bytes and hashes it; for
            // example a 12-byte input plus the 6-byte salt makes an 18-byte buffer and a 32-byte
            // digest.
            HashAlgorithm hashAlgo = new SHA256Managed();
            byte[] toHashBytesWithSalt = new byte[toHashText.Length + salt.Length];
            for (int i = 0; i < toHashText.Length; i++)
            {
                toHashBytesWithSalt[i] = toHashText[i];
            }
            for (int saltLen = 0; saltLen < salt.Length; saltLen++)
            {
                toHashBytesWithSalt[toHashText.Length + saltLen] = salt[saltLen];
            }
            return hashAlgo.ComputeHash(toHashBytesWithSalt);
        }

        /// <summary>
        /// This function calls the Communication layer to post the data.
        /// </summary>
        public static string PostToURL(string url, string data, string contentType)
        {
            return CommLayer.PostRequest(url, data, contentType);
        }

        /// <summary>
        /// This function returns the hints content with an XPath Query.
        /// </summary>
        public static string GetHintsContent(ToasterType toasterType)
        {
            string documentContent = "";
            try
            {
                // Sends the encrypted request and receives the raw response, which is expected to
                // be XML holding a Root/HintsHtml element.
                string hintsHtmlRes = GetHintsToasterContent(toasterType);
                if (!string.IsNullOrEmpty(hintsHtmlRes))
                {
                    // DTDs are rejected and no XmlResolver is set, so the response cannot pull in
                    // external resources while it is parsed.
                    XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    XPathDocument doc = new XPathDocument(XmlReader.Create(new StringReader(hintsHtmlRes), readerSettings));
                    XPathNavigator node = doc.CreateNavigator().SelectSingleNode("/Root/HintsHtml");
                    // Text of ten characters or fewer after trimming is treated as no content. A
                    // response without the node throws inside the try and is logged, so the result
                    // stays an empty string.
                    if (!string.IsNullOrEmpty(node.Value) && node.Value.Trim().Length > 10)
                    {
                        documentContent = node.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
            return documentContent;
        }

        /// <summary>
        /// To get the Toaster Content
        /// </summary>
        public static string GetToasterContent(ToasterType toasterType)
        {
            // Returns the backend response as received, without the XML extraction done by
            // GetHintsContent.
            return GetHintsToasterContent(toasterType);
        }

        #region Toaster Utils

        /// <summary>
        /// This function saves the hidden tool for a period of time.
        /// </summary>
        public static void HideTool(int toolId, int hours, bool isCreditHide)
        {
            DateTime finalDateTime = Utils.DateTimeNow;
            string stringHoursbefTicks = "";
            // More than 1000 hours stores the DontShowToolAgain resource text instead of ticks; 1
            // to 1000 hours stores the ticks of now plus that many hours, and zero or a negative
            // value stores an empty string.
            if (hours > 1000)
            {
                stringHoursbefTicks = Resources.Resources.Resources.DontShowToolAgain;
            }
            else if (hours > 0)
            {
                finalDateTime = finalDateTime.AddHours(hours);
                stringHoursbefTicks = finalDateTime.Ticks.ToString();
            }
            // The setting name is the expiry prefix plus the tool id, so tool 7 gets a name ending
            // in "_7"; credit hides use a separate prefix and so never overwrite the normal hide
            // entry.
            string hidePropName = Settings.UserData.HideToolExpiryDate + "_" + toolId;
            if (isCreditHide)
            {
                hidePropName = Settings.UserData.CreditHideToolExpiryDate + "_" + toolId;
            }
            Settings.UserData.SetProperty<string>(stringHoursbefTicks, hidePropName);
        }

        /// <summary>
        /// This function checks whether following toaster should be shown at this period.
        /// </summary>
        public static bool ToasterNextStart(int blackoutMinutes)
        {
            // With a blackout of 60 minutes and a stored start already passed, the method returns
            // true and moves the next start to now plus 60 minutes; before the stored start it
            // returns false and changes nothing.
            if (blackoutMinutes != 0)
            {
                DateTime toasterNextStartDate = Settings.AppData.ToasterNextStartDateTimeString;
                if (toasterNextStartDate != DateTime.MinValue)
                {
                    if (Utils.DateTimeNow >= toasterNextStartDate)
                    {
                        Settings.AppData.ToasterNextStartDateTimeString = Utils.DateTimeNow.AddMinutes(blackoutMinutes);
                        return true;
                    }
                    return false;
                }
                else
                {
                    // No start time has been stored yet, so the first call shows the toaster at
                    // once and starts the blackout window.
                    Settings.AppData.ToasterNextStartDateTimeString = Utils.DateTimeNow.AddMinutes(blackoutMinutes);
                    return true;
                }
            }
            else
            {
                // A zero blackout never shows the toaster and pushes the next start 4320 minutes
                // (three days) ahead on every call.
                int defaultHideMins = 3 * 24 * 60;
                Settings.AppData.ToasterNextStartDateTimeString = Utils.DateTimeNow.AddMinutes(defaultHideMins);
            }
            return false;
        }

        /// <summary>
        /// This function Returns Hints Toaster as a html content.
        /// </summary>
        private static string GetHintsToasterContent(ToasterType toasterType)
        {
            // The request is encrypted before posting and sent as a form-urlencoded body.
            string reqStr = GetEncryptedRequest(toasterType);
            return PostToURL(BackendConstants.Hints_Toaster_URL, reqStr, "application/x-www-form-urlencoded");
        }

        #endregion

        /// <summary>
        /// To get the encrypted string from a request.
        /// </summary>
        private static string GetEncryptedRequest(ToasterType toasterType)
        {
            return EncryptString(GetRequest(toasterType));
        }

        /// <summary>
        /// To get the request
        /// </summary>
        public static string GetRequest(ToasterType toasterType)
        {
            // All request fields come from the priority entitlement, the app properties and the
            // language setting, so PriorityEntitlement must already be set when this runs.
            string serialNumber = EntitlementController.PriorityEntitlement.SerialNumber;
            string brandID = EntitlementController.PriorityEntitlement.BrandId.ToString();
            string version = AppProperties.Instance.Version;
            string productID = EntitlementController.PriorityEntitlement.ProductId.ToString();
            string language = Settings.AppData.Language;
            string regToken = EntitlementController.PriorityEntitlement.RegistrationToken.ToString();
            string signature = "";
            // A null or empty language setting falls back to "en".
            if (string.IsNullOrEmpty(language))
            {
                language = "en";
            }
            // Values are concatenated into the XML text as they are. The tz element is "GMT"
            // followed by GetTimeZone's TimeSpan text, such as "GMT05:30:00", and sc carries the
            // numeric value of the toaster type.
            return "<request version='1'><p>" + productID + "</p><b>" + brandID + "</b><av>" + version + "</av><id>20000416000000</id><ak>" + serialNumber + "</ak><lc>" + language + "</lc><sg>" + signature + "</sg><tid></tid><bt>64</bt><tz>GMT" + GetTimeZone() + "</tz><hi></hi><hh></hh><scanid>" + regToken + "</scanid><sc>" + ((int)toasterType).ToString() + "</sc></request>";
        }

        /// <summary>
        /// To encrypt the string.
        /// </summary>
        public static string EncryptString(string requestStr)
        {
            // Uses the key literal passed here rather than the default used by
            // SaveTrialStartPeriod's single-argument call.
            return LockBoxFactory.EncryptStringToString(requestStr, "ENCRYPTION_KEY_PLACEHOLDER");
        }

        /// <sumary>
        /// To get the CurrentProductVersion
        /// </sumary>
        public static string GetCurrentProductVersion()
        {
            // The version recorded in the uninstall registry entry wins; only when it is empty
            // does the executing assembly's file ProductVersion serve as the answer.
            string productVersion = CommonUtil.GetExecutableVersion(AppProperties.Instance.UninstallRegPath, AppProperties.Instance.ExecutableName);
            if (string.IsNullOrEmpty(productVersion))
            {
                productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            return productVersion;
        }

        /// <sumary>
        /// To get the IPAddress
        /// </sumary>
        public static string GetIPAddress()
        {
            string ipAddress = "";
            try
            {
                // Returns the first IPv4 address in the host's DNS entry; IPv6 addresses are
                // skipped, and an empty string comes back when none exist or the lookup throws.
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = ip.ToString();
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
            return ipAddress;
        }

        /// <sumary>
        /// To get the TimeZone
        /// </sumary>
        public static string GetTimeZone()
        {
            // TimeSpan.ToString gives forms like "05:30:00" or "-08:00:00"; the offset is taken at
            // the current moment, so daylight saving in effect now is included.
            return TimeZone.CurrentTimeZone.GetUtcOffset(DateTimeNow).ToString();
        }


        /// <sumary>
        /// To get the Date String
        /// </sumary>
        public static string GetDateString(string anyCultureDate)
        {
            // The "d" short date pattern of Controller.DateTimeFormat is applied after the input
            // passes through ConvertToDate's parsing chain.
            return ConvertToDate(anyCultureDate).ToString("d", Controller.DateTimeFormat);
        }

        /// <summary>
        /// To get the date and time string.
        /// </summary>
        public static string GetDateAndTimeString(string anyCultureDate)
        {
            return ConvertToDate(anyCultureDate).ToString("G", Controller.DateTimeFormat);
        }

        /// <summary>
        /// To get the date and time string.
        /// </summary>
        public static string GetDateAndTimeString(DateTime anyCultureDate)
        {
            return anyCultureDate.ToString("G", Controller.DateTimeFormat);
        }

        /// <summary>
        /// To convert string to DateTime
        /// </summary>
        public static DateTime ConvertToDate(string dateStr)
        {
            // Returned only for null or empty input; once TryParse has run, a failed parse
            // overwrites this with DateTime.MinValue.
            DateTime dateTime = DateTime.Now;
            if (string.IsNullOrEmpty(dateStr))
            {
                return dateTime;
            }
            try
            {
                // The first attempt uses the current culture. An eight-digit yyyyMMdd string is
                // too short for the tick branch and falls through to the exact-format parse.
                if (!DateTime.TryParse(dateStr, out dateTime))
                {
                    long tempTicks = 0;
                    if (dateStr.Length > 10 && long.TryParse(dateStr, out tempTicks))
                    {
                        dateTime = new DateTime(tempTicks);
                    }
                    else if (!DateTime.TryParseExact(dateStr, "yyyyMMdd", Controller.DateTimeFormat, DateTimeStyles.None, out dateTime) && !DateTime.TryParse(dateStr, Controller.DateTimeFormat, DateTimeStyles.None, out dateTime))
                    {
                        // Last attempt with the en-US culture; if it also fails the result is
                        // DateTime.MinValue, because a failed TryParse sets its out value to that.
                        DateTime.TryParse(dateStr, new CultureInfo("en-US"), DateTimeStyles.None, out dateTime);
                    }
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
            return dateTime;
        }

        /// <summary>
        /// To save the JSON to the file.
        /// </summary>
        public static void SaveJSONToFile(string fileName, object contentObj)
        {
            try
            {
                // Json.NET serialises the object, and the string overload below does the
                // compression and writing.
                string content = JsonConvert.SerializeObject(contentObj);
                SaveJSONToFile(fileName, content);
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
        }

        /// <summary>
        /// To save the JSON to the file.
        /// </summary>
        public static void SaveJSONToFile(string fileName, string content)
        {
            // Null or empty input returns before touching the disk, so an existing file keeps its
            // old content.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(content))
            {
                return;
            }
            try
            {
                // Compression happens outside the lock so that only the write itself is
                // serialised.
                string compressedData = StringCompressor.Compress(content);
                lock (SaveLockObject)
                {
                    File.WriteAllText(fileName, compressedData);
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
        }

        /// <summary>
        /// To Read the JSON from the file.
        /// </summary>
        public static string ReadJSONFromFile(string fileName)
        {
            try
            {
                // Returns null when the file is missing, empty or unreadable, whereas Decompress
                // returns an empty string for empty input.
                if (File.Exists(fileName))
                {
                    string compressedData = File.ReadAllText(fileName);
                    if (!string.IsNullOrEmpty(compressedData))
                    {
                        return StringCompressor.Decompress(compressedData);
                    }
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
            return null;

        }

        /// <summary>
        /// To whether the date is within the range.
        /// </summary>
        public static bool IsDateWithinRange(DateTime date, int daysRange)
        {
            // Compares whole elapsed days, truncated, so 3 days 23 hours counts as 3 and passes a
            // range of 3; a future date gives negative days and always passes.
            return (DateTime.Now - date).Days <= daysRange;
        }

        /// <summary>
        /// To get the formatted bytes value.
        /// </summary>
        public static string FormatBytes(long? size)
        {
            string retinfo = "";
            if (size == null)
            {
                return retinfo;
            }
            // ByteSizes runs from largest to smallest and the first threshold that fits wins.
            // ResourceUtil.ByteStringFormats must use the same order and length, because the same
            // index picks the unit text. For example, 1536 gives 1536 / 1024 = 1.5 with the
            // index-4 format; below one KB the count is not divided, so 5 gives 5 with "bytes".
            // Zero or negative sizes match nothing and return an empty string.
            for (int i = 0; i < ByteSizes.Length; i++)
            {
                if (size >= ByteSizes[i])
                {
                    // The divisor is the threshold itself from one KB upward and 1 below it; for
                    // example 3 MB, 3145728 bytes, divides by 1048576 to give 3.
                    double sizeInUnit = Math.Round(size.Value / (double)(ByteSizes[i] >= OneKb ? ByteSizes[i] : 1), 2);
                    retinfo = string.Format("{0} {1}", sizeInUnit, ResourceUtil.ByteStringFormats[i]);
                    break;
                }
            }
            return retinfo;
        }

        /// <summary>
        /// Only the Running status counts, so pending states give false; an unknown service name
        /// throws when Status is read, and that is logged and reported as false.
        /// </summary>
        public static bool IsServiceRunning(string serviceName)
        {
            bool isRunning = false;
            try
            {
                using (ServiceController serviceController = new ServiceController(serviceName))
                {
                    if (serviceController != null)
                    {
                        isRunning = serviceController.Status.Equals(ServiceControllerStatus.Running);
                    }
                }
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low, true);
            }
            return isRunning;
        }

        /// <summary>
        /// Reads WMI classes into Json.NET objects; missing properties become null values instead
        /// of failing the whole query.
        /// </summary>
        public static class SystemInfo
        {
            /// <summary>
            /// PropName is the JSON name and PropName2 the WMI property read, defaulting to
            /// PropName; for example "GamingScore" is filled from D3DScore.
            /// </summary>
            private static JProperty GetProperty(string PropName, ManagementObject obj, string PropName2 = "")
            {
                if (PropName2 == "")
                {
                    PropName2 = PropName;
                }
                try
                {
                    // The WMI indexer throws for a property the class does not have; the catch
                    // below turns that into a null JSON value.
                    return new JProperty(PropName, obj[PropName2]);
                }
                catch (Exception)
                {
                    return new JProperty(PropName, null);
                }
            }

            public static JArray GetCPUInfo()
            {
                JArray cpuArray = new JArray();
                try
                {
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_Processor");
                    // One JSON object per processor; a failure part way through is swallowed and
                    // returns whatever was added so far, possibly an empty array.
                    foreach (ManagementObject managementObj in mos.Get())
                    {
                        JObject cpuobj = new JObject {
                            GetProperty("Name", managementObj),
                            GetProperty("Caption", managementObj),
                            GetProperty("Version", managementObj),
                            GetProperty("Architecture", managementObj),
                            GetProperty("ProcessorType", managementObj),
                            GetProperty("CurrentClockSpeed", managementObj),
                            GetProperty("NumberOfCores", managementObj),
                            GetProperty("NumberOfEnabledCore", managementObj),
                            GetProperty("NumberOfLogicalProcessors", managementObj)
                        };
                        cpuArray.Add(cpuobj);
                    }
                }
                catch (Exception)
                {
                }
                return cpuArray;
            }

            public static JArray GetVideoInfo()
            {
                JArray videoArray = new JArray();
                try
                {
                    // One object per video controller, with the same swallow-and-return-partial
                    // handling as the CPU query.
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_VideoController");
                    foreach (ManagementObject managementObj in mos.Get())
                    {
                        JObject videoObj = new JObject {
                            GetProperty("Caption", managementObj),
                            GetProperty("VideoProcessor", managementObj),
                            GetProperty("VideoArchitecture", managementObj),
                            GetProperty("AdapterRAM", managementObj)
                        };

                        videoArray.Add(videoObj);
                    }
                }
                catch
                {
                }
                return videoArray;
            }

            public static JArray GetDiskInfo()
            {
                JArray diskArray = new JArray();
                try
                {
                    // One object per physical disk drive; the size value is copied as WMI reports
                    // it, without formatting.
                    ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_DiskDrive");
                    foreach (ManagementObject managementObj in mos.Get())
                    {
                        JObject diskObj = new JObject {
                            GetProperty("Caption", managementObj),
                            GetProperty("Size", managementObj),
                            GetProperty("InterfaceType", managementObj)
                        };
                        diskArray.Add(diskObj);
                    }
                }
                catch
                {
                }
                return diskArray;
            }

            public static JObject GetWEIInfo()
            {
                // Unlike the array methods, the query and enumeration here run outside any try, so
                // a WMI failure reaches the caller.
                ManagementObjectSearcher mos = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_WinSAT"));
                ManagementObjectCollection moc = mos.Get();
                JObject resultObj = new JObject();
                // All instances write into the same JObject. A second instance's first Add throws
                // because the name already exists, the catch skips the rest, and only the first
                // instance's values remain.
                foreach (ManagementObject mo in moc)
                {
                    try
                    {
                        resultObj.Add(GetProperty("CPUScore", mo));
                        resultObj.Add(GetProperty("GamingScore", mo, "D3DScore"));
                        resultObj.Add(GetProperty("DiskScore", mo));
                        resultObj.Add(GetProperty("GraphicsScore", mo));
                        resultObj.Add(GetProperty("MemoryScore", mo));
                        resultObj.Add(GetProperty("ComputerScore", mo, "WinSPRLevel"));
                    }
                    catch
                    {
                    }
                }
                return resultObj;
            }

            public static JObject GetBIOSInfo()
            {
                // Same single-object pattern as GetWEIInfo: only the first BIOS instance's values
                // are kept and query errors propagate.
                ManagementObjectSearcher mos = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_BIOS"));
                ManagementObjectCollection moc = mos.Get();
                JObject resultObj = new JObject();
                foreach (ManagementObject mo in moc)
                {
                    try
                    {
                        resultObj.Add(GetProperty("Caption", mo));
                        resultObj.Add(GetProperty("Manufacturer", mo));
                        resultObj.Add(GetProperty("Version", mo));
                        resultObj.Add(GetProperty("SMBIOSBIOSVersion", mo));
                    }
                    catch
                    {
                    }
                }
                return resultObj;
            }

            public static JObject GetOSInfo()
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_OperatingSystem"));
                ManagementObjectCollection moc = mos.Get();
                JObject resultObj = new JObject();
                foreach (ManagementObject mo in moc)
                {
                    try
                    {
                        // The "RAM" value is copied unchanged from TotalVisibleMemorySize, and a
                        // few other fields are renamed the same way.
                        resultObj.Add(GetProperty("RAM", mo, "TotalVisibleMemorySize"));
                        resultObj.Add(GetProperty("Version", mo));
                        resultObj.Add(GetProperty("BuildType", mo));
                        resultObj.Add(GetProperty("Caption", mo));
                        resultObj.Add(GetProperty("CountryCode", mo));
                        resultObj.Add(GetProperty("ServicePack", mo, "CSDVersion"));
                        resultObj.Add(GetProperty("Locale", mo));
                        resultObj.Add(GetProperty("BuildNumber", mo));
                        resultObj.Add(GetProperty("OSArchitecture", mo));
                        resultObj.Add(GetProperty("OSLanguage", mo));
                        resultObj.Add(GetProperty("ProductType", mo));
                    }
                    catch
                    {
                    }
                }
                return resultObj;
            }
        }

    }

    /// <summary>
    /// Compressed form is Base64 of a four-byte original UTF-8 length followed by the gzip bytes;
    /// Decompress relies on that prefix to size its buffer.
    /// </summary>
    internal static class StringCompressor
    {

        public static string Compress(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // The prefix records this UTF-8 byte count, not the character count; "abc" gives 3.
            byte[] bytestxt = Encoding.UTF8.GetBytes(text);

            MemoryStream ms = new MemoryStream();
            // leaveOpen is true so the memory stream stays usable after disposal, and disposing
            // the gzip stream first flushes its final block into that stream.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(bytestxt, 0, bytestxt.Length);
            }

            ms.Position = 0;
            Byte[] buffer = new byte[ms.Length];
            ms.Read(buffer, 0, buffer.Length);

            Byte[] inArray = new Byte[buffer.Length + 4];
            Buffer.BlockCopy(buffer, 0, inArray, 4, buffer.Length);
            // The length goes in the first four bytes in BitConverter's byte order, matching the
            // BitConverter.ToInt32 read in Decompress.
            Buffer.BlockCopy(BitConverter.GetBytes(bytestxt.Length), 0, inArray, 0, 4);
            return Convert.ToBase64String(inArray);
        }

        /// <summary>
        /// Disposing the GZipStream also disposes the memory stream, which the outer using disposes
        /// again; that double disposal is what this attribute suppresses.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static string Decompress(string compressedText)
        {
            if (string.IsNullOrEmpty(compressedText))
            {
                return "";
            }
            byte[] bytes = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                // The buffer is sized from the stored length, so "abc" compressed reads back into
                // exactly 3 bytes.
                int msgLength = BitConverter.ToInt32(bytes, 0);
                ms.Write(bytes, 4, bytes.Length - 4);

                byte[] buffer = new byte[msgLength];

                ms.Position = 0;
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    int totalRead = 0;
                    // GZipStream may return fewer bytes than asked for, so reads repeat until the
                    // buffer is full; if the stream ends early the loop stops and the unfilled
                    // bytes stay zero.
                    while (totalRead < buffer.Length)
                    {
                        int read = zip.Read(buffer, totalRead, buffer.Length - totalRead);
                        if (read <= 0)
                        {
                            break;
                        }
                        totalRead += read;
                    }
                }
                return Encoding.UTF8.GetString(buffer);
            }
        }

    }

}
