/*
 * Keeps a single process-wide controller that holds entitlement data loaded from a JSON file in
 * the app data folder. On first use of Instance it opens or creates a named mutex, then
 * InitializeDB loads the file, replacing a missing or unreadable one with a copy from the core
 * files folder. GetEntitlementData and SaveEntitlementData hold the mutex around each file read or
 * write, so processes using the same mutex name do not touch the file at the same time.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using talnenia.Controller.DirectoryScan;
using talnenia.Controller.Policy;
using talnenia.Controller.SQLite;
using talnenia.Controller.Logging;
using talnenia.EntitlementDefinitions.Entitlements;
using talnenia.Common;

namespace talnenia.Controller.SQLite
{
    public class AppDBController : DBController
    {
        /// <summary>
        /// Lazy builds the instance once, on first access, and is thread-safe by default.
        /// </summary>
        private static readonly Lazy<AppDBController> mInstance = new Lazy<AppDBController>(() => CreateInstance());
        /// <summary>
        /// Assigned only in CreateInstance, so the static GetEntitlementData throws
        /// NullReferenceException if it is called before Instance has been read.
        /// </summary>
        private static Mutex Mtx;
        public static AppDBController Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return mInstance.Value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static AppDBController CreateInstance()
        {
            // A named mutex is shared by name across processes; opening an existing one first lets
            // several processes use the same lock. A newly created one starts unowned.
            if (!Mutex.TryOpenExisting(ControllerConstants.AppDatabaseName, out Mtx))
                Mtx = new Mutex(false, ControllerConstants.AppDatabaseName);
            AppDBController inst = new AppDBController();
            inst.InitializeDB();
            return inst;
        }

        /// <summary>
        /// Null after a failed load of an existing file when the copy also fails; otherwise it is
        /// at least the empty object from the constructor.
        /// </summary>
        public EntitlementData EntitlementData;

        /// <summary>
        /// Reloads EntitlementData
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReloadEntitlement()
        {
            string fullFolderPath = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);
            // Replaces the field with null when the file is missing or is not valid JSON.
            EntitlementData = GetEntitlementData(fullFolderPath);
        }


        /// <summary>
        /// Checks if a given DB exists and if there is no verify if it exists in products folder
        /// if the DB exists then it checks whether the database stored is compatible with the current DB else copies
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeDB()
        {
            try
            {
                if (!Directory.Exists(TalneniaFolderPaths.AppDataFolder))
                    Directory.CreateDirectory(TalneniaFolderPaths.AppDataFolder);

                string fullFolderPath = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);

                // Outcomes: an existing valid file is loaded. An existing bad file is deleted,
                // then copied and reloaded. A missing file is copied and loaded, or the
                // constructor's empty data is kept if the copy fails.
                if (File.Exists(fullFolderPath))
                {
                    EntitlementData = GetEntitlementData(fullFolderPath);
                    if (EntitlementData == null)
                    {
                        // failed to load data, remove and restore
                        CommonUtil.DeleteFile(fullFolderPath);
                    }
                }

                if (!File.Exists(fullFolderPath) || EntitlementData == null)
                {
                    if (CopyDataFile(ControllerConstants.AppDatabaseName))
                    {
                        EntitlementData = GetEntitlementData(fullFolderPath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recreates application database
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecreateDB()
        {
            // Check if exists
            string fullFolderPath = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);
            // InitializeDB then finds no file and copies a fresh one. If that copy fails,
            // EntitlementData keeps its previous value.
            if (File.Exists(fullFolderPath))
            {
                CommonUtil.DeleteFile(fullFolderPath);
            }

            //Re-create DB
            InitializeDB();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static EntitlementResponseMessage JSONToEntitlementResponse(string jsonString)
        {
            // Returns null for empty input or for JSON that fails to deserialize.
            if (string.IsNullOrEmpty(jsonString))
            {
                return null;
            }
            try
            {
                EntitlementResponseMessage resMsg = JsonConvert.DeserializeObject<EntitlementResponseMessage>(jsonString);
                return resMsg;
            }
            catch
            {
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EntitlementData GetEntitlementData(string fileName)
        {
            string jsonText = null;
            try
            {
                // The mutex is held only for the read; parsing happens after it is released.
                Mtx.WaitOne();
                jsonText = Utils.ReadJSONFromFile(fileName);
            }
            finally
            {
                Mtx.ReleaseMutex();
            }

            // Deserialization errors are swallowed and give null, the same as a missing read
            // result.
            if (jsonText != null)
            {
                try
                {
                    return JsonConvert.DeserializeObject<EntitlementData>(jsonText);
                }
                catch
                {
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveEntitlementData(string fileName)
        {
            try
            {
                Mtx.WaitOne();
                // Writes the current EntitlementData to the file passed in, which need not be the
                // app data path.
                Utils.SaveJSONToFile(fileName, EntitlementData);
            }
            finally
            {
                Mtx.ReleaseMutex();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AppDBController() : base()
        {
            // Gives EntitlementData a non-null default before InitializeDB runs.
            EntitlementData = new EntitlementData();
        }
    }
}
