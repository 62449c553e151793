/*
 * Keeps entitlement data as JSON in a file under the app data folder and loads it into the
 * AppDBController singleton. On first use of Instance, CreateInstance opens or creates a named
 * mutex and then loads the file. A missing or unparseable file is replaced with a copy from the
 * active core files folder. File reads and writes hold that mutex, so processes sharing its name
 * do not overlap.
 */
using System;
using System.IO;
using talnenia.Common;
using talnenia.EntitlementDefinitions.Entitlements;
using Newtonsoft.Json;

namespace talnenia.Controller.SQLite
{
    #region DBController
    public abstract class DBController
    {
        #region Public Methods

        /// <summary>
        /// Copies fileName from ActiveCoreFilesFolder into AppDataFolder and clears ReadOnly on the
        /// copy so it can later be rewritten or deleted. File.Copy does not overwrite, so an
        /// existing target makes this return false, as does any other error.
        /// </summary>
        public virtual bool CopyDataFile(string fileName)
        {
            string filePath = Path.Combine(AppProperties.Instance.ActiveCoreFilesFolder, fileName);
            string appDataFilePath = Path.Combine(TalneniaFolderPaths.AppDataFolder, fileName);
            try
            {
                File.Copy(filePath, appDataFilePath);
                FileAttributes attributes = File.GetAttributes(appDataFilePath);
                if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                {
                    // Clears only the ReadOnly bit, so ReadOnly|Archive becomes Archive.
                    attributes &= ~System.IO.FileAttributes.ReadOnly;
                    File.SetAttributes(appDataFilePath, attributes);
                }
                return true;
            }
            catch { }
            return false;
        }
            
        #endregion
    }
    #endregion

    #region AppDBController
    public class AppDBController : DBController
    {
        #region Private Member(s)

        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so CreateInstance runs once even when
        /// several threads read Instance together.
        /// </summary>
        private static readonly Lazy<AppDBController> lazy = new Lazy<AppDBController>(() => CreateInstance());
        #endregion

        #region Public Member(s)

        public static AppDBController Instance
        {
            get { return lazy.Value; }
        }
        #endregion

        #region Public Member(s)

        static System.Threading.Mutex AppDBMutex;
        private static AppDBController CreateInstance()
        {
            // AppDBMutex is only set here, so Instance must exist before the static
            // GetEntitlementData is called. The named mutex is shared by every process using the
            // same name.
            if(!System.Threading.Mutex.TryOpenExisting(ControllerConstants.AppDatabaseName,out AppDBMutex))
            {
                AppDBMutex = new System.Threading.Mutex(false, ControllerConstants.AppDatabaseName);
            }
            AppDBController appDBController = new AppDBController();
            appDBController.CreateEntitlementData();
            return appDBController;
        }

        /// <summary>
        /// Reload Entitlement
        /// </summary>
        public void ReloadEntitlement()
        {
            string filePath = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);
            // Sets EntitlementData to null whenever GetEntitlementData returns null, for example
            // when the file holds invalid JSON.
            EntitlementData = GetEntitlementData(filePath);
        }

        public EntitlementData EntitlementData = new EntitlementData();
        private void CreateEntitlementData()
        {
            try
            {
                if (!Directory.Exists(TalneniaFolderPaths.AppDataFolder))
                {
                    Directory.CreateDirectory(TalneniaFolderPaths.AppDataFolder);
                }
                string filePath = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);

                // A file that does not parse is deleted so that the copy below can replace it,
                // because CopyDataFile will not overwrite an existing file.
                if (File.Exists(filePath))
                {
                    EntitlementData = GetEntitlementData(filePath);
                    if (EntitlementData == null)
                    {
                        CommonUtil.DeleteFile(filePath);
                    }
                }

                if (!File.Exists(filePath) || EntitlementData == null)
                {
                    // If the copy fails, EntitlementData keeps its current value: the empty
                    // initial object when no file existed, or null when the old file did not
                    // parse.
                    if (this.CopyDataFile(ControllerConstants.AppDatabaseName))
                    {
                        EntitlementData = GetEntitlementData(filePath);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Recreate DB file
        /// </summary>
        public void RecreateDB()
        {
            string filePath = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);
            if (File.Exists(filePath))
            {
                CommonUtil.DeleteFile(filePath);
            }
            // After the delete, CreateEntitlementData takes the copy path; if that copy fails, the
            // previous in-memory EntitlementData stays in place.
            CreateEntitlementData();
        }

        /// <summary>
        /// Get Entitlement Response
        /// </summary>
        private static EntitlementResponseMessage GetEntitlementResponse(string entitlementStr)
        {
            if (String.IsNullOrEmpty(entitlementStr)) return null;

            try
            {
                // Returns null for empty input and for text Json.NET cannot deserialize, without
                // throwing.
                return JsonConvert.DeserializeObject<EntitlementResponseMessage>(entitlementStr);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Get Entitlement Data
        /// </summary>
        public static EntitlementData GetEntitlementData(string fileName)
        {
            string data = null;
            try
            {
                // The mutex covers only the file read, and deserialization happens after release.
                // Returns null when the read yields null or the JSON does not parse.
                AppDBMutex.WaitOne();
                data = Utils.ReadJSONFromFile(fileName);
            }
            finally
            {
                AppDBMutex.ReleaseMutex();
            }

            if (data != null)
            {
                try
                {
                    return JsonConvert.DeserializeObject<EntitlementData>(data);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Save Entitlement to File
        /// </summary>
        public void SaveEntitlementData(string fileName)
        {
            try
            {
                AppDBMutex.WaitOne();
                // Serializes the current in-memory EntitlementData under the same mutex that
                // GetEntitlementData uses.
                Utils.SaveJSONToFile(fileName, EntitlementData);
            }
            finally
            {
                AppDBMutex.ReleaseMutex();
            }
        }

        #endregion

    }
    #endregion
}
