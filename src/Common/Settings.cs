/*
 * Keeps program settings in separate stores. Each store is a string-keyed dictionary saved as
 * deflate-compressed UTF-8 JSON in a file under the application data folder. Settings exposes one
 * lazily built instance per store. A store's constructor creates or opens a named global mutex and
 * then loads its file; every later read or write of that file waits on the mutex, so processes
 * sharing the name take turns. Typed properties read through GetProperty, keyed by the calling
 * property's name, and write through SetProperty, which rewrites the whole file unless the value
 * is unchanged. UserData also moves entries from an older user file into its store when
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using System.IO;
using Newtonsoft.Json;
using System.IO.Compression;
using talnenia.Controller;

namespace talnenia.Common
{
    public class Settings
    {
        /// <summary>
        /// Lazy with its default constructor builds each store once, on first access, even when
        /// several threads ask at the same time, so no settings file is read until one of the
        /// properties below is first used.
        /// </summary>
        private static Lazy<UserData> userData = new Lazy<UserData>();
        private static Lazy<AppData> appData = new Lazy<AppData>();
        private static Lazy<ToolData> toolData = new Lazy<ToolData>();
        private static Lazy<UndoData> undoData = new Lazy<UndoData>();

        /// <summary>
        /// The first call to any of these getters runs that store's constructor, which reads its
        /// file and, for UserData, may also migrate the legacy file.
        /// </summary>
        public static UserData UserData { get { return userData.Value; } }
        public static AppData AppData { get { return appData.Value; } }
        public static ToolData ToolData { get { return toolData.Value; } }
        public static UndoData UndoData { get { return undoData.Value; } }
    }

    public abstract class BaseSettings
    {
        /// <summary>
        /// In-memory copy of the stored keys and values. Json.NET returns values as its own types,
        /// such as long for whole numbers and DateTime for date strings, which is why GetProperty
        /// converts them.
        /// </summary>
        protected Dictionary<string, object> Items;
        protected string FileName;
        /// <summary>
        /// Named mutex shared with any process that opens the same name. CreateMutex must set it
        /// before any read or save, because those wait on it without checking for null.
        /// </summary>
        protected Mutex m_mutex;

        protected BaseSettings() { }

        /// <summary>
        /// Opens the named mutex if it already exists; otherwise it creates the mutex without
        /// taking ownership, so the first WaitOne in ReadData or SaveData is what acquires it. The
        /// Global\ prefix used by the constructors makes the name visible across user sessions.
        /// </summary>
        protected void CreateMutex(string mutex_name)
        {
            bool success = Mutex.TryOpenExisting(mutex_name, out m_mutex);
            if (success == false)
                m_mutex = new Mutex(false, mutex_name);
        }

        /// <summary>
        /// Reads the file under the mutex and returns its keys and values. Any failure, such as a
        /// missing file or bad content, is swallowed and yields an empty dictionary, so a first run
        /// starts with the property defaults.
        /// </summary>
        protected virtual Dictionary<string, object> ReadData()
        {
            Dictionary<string, object> items = new Dictionary<string, object>();

            // An AbandonedMutexException still grants ownership, so the read goes ahead in the
            // finally block and the mutex is released afterwards.
            try
            {
                m_mutex.WaitOne();
            }
            catch (AbandonedMutexException){ /* abandoned mutex, carry on */ }
            finally
            {
                try
                {
                    // The file holds raw deflate data, which is inflated fully into memory before
                    // the UTF-8 text is parsed as JSON.
                    using (MemoryStream uncompmem = new MemoryStream())
                    {
                        using (FileStream filestream = System.IO.File.OpenRead(FileName))
                            using (DeflateStream compstream = new DeflateStream(filestream, CompressionMode.Decompress))
                        {
                            compstream.CopyTo(uncompmem);
                        }

                        items = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(uncompmem.ToArray()));
                    }
                }
                catch { }
                finally
                {
                    // The release sits in a finally block so that a failed read never leaves the
                    // mutex held.
                    m_mutex.ReleaseMutex();
                }
            }

            return items;
        }
        
        /// <summary>
        /// Writes the whole dictionary under the mutex. File.Create truncates the file, so each
        /// save replaces the file's content with the dictionary passed in rather than merging it
        /// with what is on disk. Write errors are swallowed, leaving the in-memory values changed
        /// but possibly unsaved.
        /// </summary>
        protected virtual void SaveData(Dictionary<string, object> items)
        {
            try
            {
                m_mutex.WaitOne();
            }
            catch (AbandonedMutexException){ /* abandoned mutex, carry on */ }
            finally
            {
                try
                {
                    // Serializing happens before the file is opened, so a serialization error
                    // leaves the existing file untouched.
                    string json = JsonConvert.SerializeObject(items);
                    using (MemoryStream uncompmem = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                        using (FileStream filestream = System.IO.File.Create(FileName))
                            using (DeflateStream compstream = new DeflateStream(filestream, CompressionMode.Compress))
                        {
                            uncompmem.CopyTo(compstream);
                        }
                }
                catch { }
                finally
                {
                    m_mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Looks up the key named after the calling property through CallerMemberName and returns
        /// defValue when the key is missing. A stored IConvertible value is converted to T first,
        /// so a long 3 read back from JSON becomes int 3 and legacy text "True" becomes bool true.
        /// If ChangeType throws, a direct cast is tried instead.
        /// </summary>
        protected virtual T GetProperty<T>(T defValue, [CallerMemberName] string propertyName = null)
        {
            object item;
            if (Items.TryGetValue(propertyName, out item))
            {
                if (item is IConvertible)
                {
                    try
                    {
                        return (T)Convert.ChangeType(item, typeof(T));
                    }
                    catch { }
                }
                // Reached for values that are not convertible, such as Json.NET objects or arrays,
                // or after ChangeType failed; this cast throws if the stored type differs from T.
                return (T)item;
            }
            return defValue;
        }

        /// <summary>
        /// Stores the value under the calling property's name and saves the whole dictionary. The
        /// save is skipped only when the stored value equals the new one, and that equality
        /// includes the type: a long 3 read back from the file does not equal an int 3, so setting
        /// an int property after a load writes the file again.
        /// </summary>
        public virtual void SetProperty<T>(T value, [CallerMemberName] string propertyName = null)
        {
            object item;
            if (Items.TryGetValue(propertyName, out item))
            {
                if (Equals(item, value)) 
                    return;
            }
            Items[propertyName] = value;
            SaveData(Items);
        }

        /// <summary>
        /// Lets callers read by an explicit key, which is how setter-only properties such as
        /// ProxyServerTxt can be read back. It calls the virtual overload, so ToolData's override
        /// still applies.
        /// </summary>
        public virtual T GetProperty<T>(string propertyName, T defValue)
        {
            return GetProperty<T>(defValue, propertyName);
        }

        /// <summary>
        /// Writes the current in-memory dictionary, replacing the file even if another process
        /// changed it since it was last read.
        /// </summary>
        public void Save()
        {
            SaveData(Items);
        }

        /// <summary>
        /// Replaces the in-memory values with the file's content, picking up changes saved by other
        /// processes. An unreadable file leaves Items empty.
        /// </summary>
        public void ReloadData()
        {
            Items = ReadData();
        }
    }

    /// <summary>
    /// Per-user settings. Each property's name is its stored key, and the argument passed in its
    /// getter is the default returned until a value is saved.
    /// </summary>
    public class UserData : BaseSettings
    {
        public UserData()
        {
            // The mutex must exist before ProcessLegacyUserData and ReadData run, since both wait
            // on it. FileName must be set before the SaveData call below.
            this.CreateMutex(@"Global\" + ControllerConstants.SettingsDatabaseName);
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.SettingsDatabaseName);
            // Migrated entries are saved over the new file at once, replacing its content. They
            // are then read back, so Items holds the same types, such as DateTime, as any later
            // load would.
            Items = ProcessLegacyUserData();

            if (Items.Count > 0)
                SaveData(Items);

            Items = ReadData();
        }

        /// <summary>
        /// Converts the older user settings file into dictionary entries. It keeps only entries
        /// whose names match a public property of this type, leaving out LastAnalyzeRunTime. The
        /// old file is deleted only after every entry has been added. Any exception, such as a
        /// duplicate name making Add throw, clears the result and keeps the old file, so the next
        /// UserData construction tries again.
        /// </summary>
        public Dictionary<string, object> ProcessLegacyUserData()
        {
            Dictionary<string, object> items = new Dictionary<string, object>();

            try
            {
                m_mutex.WaitOne();
            }
            catch (AbandonedMutexException){ /* abandoned mutex, carry on */ }
            finally
            {
                try
                {
                    string fileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.UserDatabaseName);

                    if (File.Exists(fileName))
                    {
                        var jsonData = Utils.ReadJSONFromFile(fileName);
                        var dataObject = JsonConvert.DeserializeObject<LegacyUserData>(jsonData);
                        foreach (var item in dataObject.UserSettingsTable)
                        {
                            // Only properties match, not fields, so an entry named
                            // HideToolExpiryDate is dropped. Setter-only properties such as
                            // ProxyPassword do match.
                            foreach (var prop in this.GetType().GetProperties())
                            {
                                if (prop.Name.Equals(item.Name) && !item.Name.Equals("LastAnalyzeRunTime"))
                                {
                                    long val;
                                    if (Int64.TryParse(item.Value, out val))
                                    {
                                        // The DateTime is constructed before the property type is
                                        // checked, so a negative number throws for any property.
                                        // That exception empties the whole migration through the
                                        // catch below.
                                        DateTime date = new DateTime(val);
                                        // A number for a DateTime property is read as ticks.
                                        // 630822816000000000 is 2000-01-01, year 2000, so it stays
                                        // as its text. Only later dates are stored, as dates that
                                        // read back as such. Numbers for other properties, such as
                                        // "6" or a long that holds ticks, stay text.
                                        if (prop.PropertyType == typeof(DateTime) && date.Year > 2000)
                                        {
                                            items.Add(item.Name, date);
                                        }
                                        else
                                        {
                                            items.Add(item.Name, item.Value);
                                        }
                                    }
                                    else
                                    {
                                        items.Add(item.Name, item.Value);
                                    }
                                }
                            }
                        }

                        File.Delete(fileName);
                    }
                }
                catch { items.Clear(); }
                finally
                {
                    m_mutex.ReleaseMutex();
                }
            }

            return items;
        }

        public bool IsPCCleanupRegistry { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool IsPCCleanupInternet { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool IsPCCleanupWindows { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool IsOptimizeStartup { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool IsOptimizeSystemDrive { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool ShowProgressACRepairs { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool ShowProgressACAnalysis { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }
        public bool DontRunBetweenCheckbox { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }
        public int DontRunEndIdx { get { return GetProperty<int>(0); } set { SetProperty<int>(value); } }
        public int DontRunStartIdx { get { return GetProperty<int>(0); } set { SetProperty<int>(value); } }
        public int TimeFrameFrequencyIndex { get { return GetProperty<int>(6); } set { SetProperty<int>(value); } }
        public long ACLastTimeRunTicks { get { return GetProperty<long>(0); } set { SetProperty<long>(value); } }
        public bool DontRunOnBatteryCheckBox { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool WakeACCheckbox { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }

        public bool PromptBeforeRepair { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool DisplaySummaryAfterRepair { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SaveUndoRegisrtyTool { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SaveUndoNetBoosterTool { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SaveUndoSecurityTool { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool ShowHintsAndTips { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool DisplayDesktopMessages { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool InternetFilesDelete { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool InternetFilesIncinerate { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool AutoExcludeRegistry { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        /// <summary>
        /// Because migration skips this key, the value stays DateTime.MinValue until it is set in
        /// the new store.
        /// </summary>
        public DateTime LastAnalyzeRunTime { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }
        public bool InternetJunkCannotCleanOverlayDontPromptAgain { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool RestoreDontPromptAgainChecked { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }
        public bool DeleteDontPromptAgainChecked { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }

        public bool ShowInstallSystemShieldDialog { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool DSFinalConfirmationOverlayDontPromptAgainChecked { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }

        public bool SMAVMonitor { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SMFirewallMonitor { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        /// <summary>
        /// Json.NET saves a DateTime as ISO 8601 text and reads it back as a DateTime, so
        /// GetProperty returns it without conversion.
        /// </summary>
        public DateTime TUDsDownloadDate { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }

        public DateTime ToasterDisplayDate { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }
        /// <summary>
        /// These are plain public fields that hold their own names, not stored settings; reading or
        /// writing them never touches Items or the file.
        /// </summary>
        public string HideToolExpiryDate = "HideToolExpiryDate";
        public string CreditHideToolExpiryDate = "CreditHideToolExpiryDate";

        public string ProxyPassword { set { SetProperty<string>(value); } }

        /// <summary>
        /// Connectivity options
        /// </summary>
        public bool AutoDetectProxyIsChecked { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool DontUseProxyIsChecked { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }
        public bool UseSpecificProxyIsChecked { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }
        public bool ProxyRequiresAuthenticationChecked { get { return GetProperty<bool>(false); } set { SetProperty<bool>(value); } }
        /// <summary>
        /// These setter-only values, like ProxyPassword above, can be read back only through
        /// GetProperty with the property name as the key.
        /// </summary>
        public string ProxyServerTxt { set { SetProperty<string>(value); } }
        public string ProxyPortTxt { set { SetProperty<string>(value); } }
        public string ProxyUserNameTxt { set { SetProperty<string>(value); } }
        public string ProxyPasswordTxt { set { SetProperty<string>(value); } }
        public string SelectedTheme { set { SetProperty<string>(value); } }

        public bool SSUseArtificialIntelligenceIsChecked { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SSDisplayMessageInfectionFoundIsChecked { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SSStartSSAtStartupIsChecked { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SSShowStatusIconInTrayIsChecked { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SSShowProgrsssDuringAVUpdatesIsChecked { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public bool SSAutoDownloadDefs { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }

        public int SSFirstActionComboBoxIdx { get { return GetProperty<int>(0); } set { SetProperty<int>(value); } }
        public int SSSecondActionComboBoxIdx { get { return GetProperty<int>(1); } set { SetProperty<int>(value); } }
        public int SSThirdActionComboBoxIdx { get { return GetProperty<int>(2); } set { SetProperty<int>(value); } }
        public int SSCheckForUpdatesIdx { get { return GetProperty<int>(2); } set { SetProperty<int>(value); } }
        public string SSSelectedDrivesList { set { SetProperty<string>(value); } }
        public DateTime SSFullScanDateTime { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }
        // System Shield Ends
        private ObservableCollection<string> startupOptimizerKeepOnTable;
    }

    /// <summary>
    /// Keeps no values cached between calls. Every get and set goes to the file, so writes by
    /// another process are seen at once.
    /// </summary>
    public class ToolData : BaseSettings
    {
        public ToolData()
        {
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.ToolDataFileName);
            CreateMutex(@"Global\" + ControllerConstants.ToolDataFileName);
            Items = ReadData();
        }

        /// <summary>
        /// Items is emptied after every read, so the Count check reloads and parses the file on
        /// each call; the base lookup then runs against fresh data.
        /// </summary>
        protected override T GetProperty<T>(T defValue, [CallerMemberName] string propertyName = null)
        {
            if (Items.Count == 0)
            {
                Items = ReadData();
            }

            T val = base.GetProperty<T>(defValue, propertyName);
            Items.Clear();
            return val;
        }

        /// <summary>
        /// Reads the file first so that the save, which writes the whole dictionary, keeps keys
        /// stored by other processes since the last read. The values are cleared again afterwards.
        /// </summary>
        public override void SetProperty<T>(T value, [CallerMemberName] string propertyName = null)
        {
            Items = ReadData();
            base.SetProperty<T>(value, propertyName);
            Items.Clear();
        }
        /// <summary>
        /// This value can be read back only through GetProperty with the key "SOSnapshot", which
        /// reads the file because of the override above.
        /// </summary>
        public string SOSnapshot { set { SetProperty<string>(value); } }
    }

    /// <summary>
    /// Application-wide values kept in their own file with their own mutex. Unlike ToolData, this
    /// store keeps Items in memory, so values saved by another process appear only after
    /// ReloadData.
    /// </summary>
    public class AppData : BaseSettings
    {
        public AppData()
        {
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.AppDataFileName);
            CreateMutex(@"Global\" + ControllerConstants.AppDataFileName);
            Items = ReadData();
        }

        public string ProductVersion { get { return GetProperty<string>(""); } set { SetProperty<string>(value); } }
        public bool FirstTimeUse { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }

        public bool IsEmailActivation { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public DateTime AVDefsUpdateTime { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }
        public DateTime EntitlementUpdateTime { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }
        public int ActivationErrorCode { get { return GetProperty<int>(0); } set { SetProperty<int>(value); } }
        public string OldLanguage { get { return GetProperty<string>(""); } set { SetProperty<string>(value); } }
        public string Language { get { return GetProperty<string>(""); } set { SetProperty<string>(value); } }
        public string Entitlement { set { SetProperty<string>(value); } }
        public string SDKProfile { set { SetProperty<string>(value); } }
        public string SDKProfileId { set { SetProperty<string>(value); } }
        public DateTime ProductUpdateDate { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }
        public bool IsSNValid { get { return GetProperty<bool>(true); } set { SetProperty<bool>(value); } }
        public string MACAddress { get { return GetProperty<string>(""); } set { SetProperty<string>(value); } }

        public int RepairCount { get { return GetProperty<int>(0); } set { SetProperty<int>(value); } }
        public DateTime ToasterNextStartDateTimeString { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }

        public DateTime CheckForUpdate { get { return GetProperty<DateTime>(DateTime.MinValue); } set { SetProperty<DateTime>(value); } }

        public string SafetyNetPrefix { set { SetProperty<string>(value); } }

        public string PowerSense { set { SetProperty<string>(value); } }
    }

    /// <summary>
    /// Undo entries keyed by timestamp text, each holding a string of data. The entries live in
    /// Items, and the whole set is rewritten on each change.
    /// </summary>
    public class UndoData : BaseSettings
    {
        public UndoData()
        {
            FileName = Path.Combine(AppProperties.Instance.AppDataFolder, ControllerConstants.UndoFileName);
            CreateMutex(@"Global\" + ControllerConstants.UndoFileName);
            Items = ReadData();
        }

        /// <summary>
        /// Goes through SetProperty with the timestamp as an explicit key. An existing timestamp is
        /// overwritten, and adding identical data under it skips the save.
        /// </summary>
        public void Add(string timeStamp, string data)
        {
            SetProperty<string>(data, timeStamp);
        }

        /// <summary>
        /// Saves only when the key existed; a missing key returns false without touching the file.
        /// </summary>
        public bool Remove(string key)
        {
            var ret = Items.Remove(key);
            if (ret)
            {
                SaveData(Items);
            }
            return ret;
        }

        /// <summary>
        /// Empties the entries in memory and in the file.
        /// </summary>
        public void Clear()
        {
            // Remove all undo entries.
            Items.Clear();
            // Saving the empty dictionary leaves the file holding an empty JSON object, which
            // ReadData later loads as no entries.
            SaveData(Items);
        }

        /// <summary>
        /// Returns the key and data at a position in the dictionary's enumeration order, reloading
        /// from the file first if nothing is in memory. An index out of range, or a value that is
        /// not a string, makes it return null instead of throwing.
        /// </summary>
        public Tuple<string, string> GetAt(int index)
        {
            try
            {
                if (Items.Count == 0)
                {
                    Items = ReadData();
                }

                var item = Items.ElementAt(index);
                return new Tuple<string, string>(item.Key, (string)item.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Counts only the in-memory entries; unlike GetAt, it does not reload from the file when
        /// empty.
        /// </summary>
        public int Count { get { return Items.Count; } }
    }
}
