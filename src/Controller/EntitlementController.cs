/*
 * Keeps the application's license entitlement state in static fields and turns it into feature
 * flags, serial numbers, product names and help links for the rest of the program. A lazily built
 * single instance reads the cached entitlement data from AppDBController, rebuilds the clerk
 * objects through ReloadClerk and, on first use, runs Initialize, which may activate a serial
 * number and refresh entitlements from the server. Server calls go through EntitlementManager
 * while holding AppLockObject; most attach a handler, send the request and detach the handler, and
 * the response or error handler completes the shared taskSource with a string result. Response
 * handlers write serial number, product, brand and email values into the 32-bit HKLM registry view
 * and save the entitlement data to DBFileName. Most feature properties read a value from
 * EntitlementFeaturesClerk and parse it as a bool or an int, falling back to false or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlTypes;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using talnenia.Common;
using talnenia.Controller.SQLite;
using talnenia.Controller.EntitlementLib;
using talnenia.EntitlementDefinitions.Entitlements;


namespace talnenia.Controller
{
    /// <summary>
    /// Almost all state lives in static fields at the end of the class, so the instance mainly
    /// carries the event subscriptions, taskSource and DBFileName; callers reach it through
    /// Instance.
    /// </summary>
    public class EntitlementController
    {
        #region Data
        /// <summary>
        /// Set when Initialize finishes a full run. While it is true, Initialize returns at once
        /// and AutoUpdateEntitlement reloads from the database instead of asking the server;
        /// CreateSerialNumberResponse clears it so the next Initialize runs again.
        /// </summary>
        private bool m_Initialized;
        /// <summary>
        /// True only during the first-use Initialize run; copied into the IsFirstUse field of every
        /// request built in this class and cleared by VerifyEntitlementUpdate.
        /// </summary>
        private bool m_IsFirstUse;
        /// <summary>
        /// Snapshot of ProductId taken in Initialize before any server call;
        /// VerifyEntitlementUpdate compares it with the current value to decide whether to raise
        /// ProductChangedEvent.
        /// </summary>
        private Guid m_ProductId;
        /// <summary>
        /// Snapshot of IsSNValid taken together with m_ProductId; a change in either one raises
        /// ProductChangedEvent in VerifyEntitlementUpdate.
        /// </summary>
        private bool m_IsSNValid;
        /// <summary>
        /// Last positive SDKProfileId seen by Initialize; VerifyEntitlementUpdate fetches a new SDK
        /// profile when the current id has grown past it or is 0.
        /// </summary>
        private int m_SdkProfileId;
        /// <summary>
        /// Replaced at the start of UpdateEntitlement, UpdateSDKProfile, CheckSerialNumber and
        /// GetRegistrationToken; the response and error handlers complete whichever task is
        /// current. Results are strings such as "true", "false", a serial number, a token or an
        /// error code, and because TrySetResult is used only the first result per task counts.
        /// </summary>
        private TaskCompletionSource<string> taskSource;

        /// <summary>
        /// Raised by VerifyEntitlementUpdate with the current product name whenever a listener is
        /// attached.
        /// </summary>
        public event EventHandler<EventArgs<string>> EntitlementUpdateAvailableEvent;
        /// <summary>
        /// Raised with a null sender and null args at the end of a full Initialize run.
        /// </summary>
        public event EventHandler<EventArgs> EntitlementUpdateFinishedEvent;
        /// <summary>
        /// Raised by both error handlers with AppDBController.Instance as the sender and the
        /// server's key/value error map as the item.
        /// </summary>
        public event EventHandler<EventArgs<Dictionary<string, string>>> EntitlementErrorEvent;
        /// <summary>
        /// Raised by VerifyEntitlementUpdate and UpdateCurrentEntitlement when the product or its
        /// entitlement values change.
        /// </summary>
        public event EventHandler<EventArgs> ProductChangedEvent;
        /// <summary>
        /// Raised by VerifyEntitlementUpdate when the service or trial is over, the serial number
        /// is invalid, or a free product has the system-shield feature.
        /// </summary>
        public event EventHandler<EventArgs> ProductExpiredEvent;

        #endregion

        #region Constructor

        /// <summary>
        /// Does no setup; CreateInstance fills the static state and hooks the manager's log and
        /// socket events after construction.
        /// </summary>
        public EntitlementController()
        {
        }

        #endregion

        #region Properties & Methods

        public static EntitlementController Instance
        {
            get { return lazy.Value; }
        }

        /// <summary>
        /// Order matters: the host URL must be known before any server call, ReloadClerk must set
        /// the parent entitlement before IsMACAddressDisabled looks it up, and m_MACAddress must be
        /// set before that check compares it. FirstTimeUseCheck runs last because Initialize relies
        /// on all of these. Any exception is logged and the partly set-up instance is still
        /// returned.
        /// </summary>
        private static EntitlementController CreateInstance()
        {
            var instance = new EntitlementController();
            try
            {
                m_HostUrl = AppDBController.Instance.EntitlementData.HostUrl;
                m_IPAddress = "";
                m_TimeZone = Utils.GetTimeZone();
                // ReloadClerk runs only when the cached data holds at least one product response;
                // otherwise the clerks and current entitlement stay null and the properties that
                // check m_CurrentProductEntitlement return their empty defaults.
                if (AppDBController.Instance.EntitlementData.EntitlementResponse != null && AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse.Count > 0)
                    ReloadClerk(AppProperties.Instance.ApplicationId);
                m_MACAddress = GetMACAddress();
                // Must follow the assignment above, since it compares m_MACAddress with a fresh
                // GetMACAddress reading.
                IsMACAddressDisabled();
                // The manager events are static, so these handlers stay attached for the life of
                // the process; the socket event runs the two netsh commands in
                // ExecuteNetSocketFix.
                EntitlementManager.LogEvent += instance.EntitlementLog;
                EntitlementManager.NetSocketEvent += instance.ExecuteNetSocketFix;
                instance.FirstTimeUseCheck();
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Medium);
            }
            return instance;
        }

        /// <summary>
        /// Settings.AppData.FirstTimeUse decides whether this is the first start. If so,
        /// Initialize(true) runs with m_IsFirstUse set so requests carry IsFirstUse, and the
        /// setting is cleared only after Initialize returns; Initialize catches its own exceptions,
        /// so a failed first run still clears it.
        /// </summary>
        private void FirstTimeUseCheck()
        {
            m_IsFirstUse = false;
            CreateRegistry();

            if (Settings.AppData.FirstTimeUse)
            {
                IsFirstTimeUse = true;
                m_IsFirstUse = true;

                Initialize(true);

                Settings.AppData.FirstTimeUse = false;
            }
            else
            {
                IsFirstTimeUse = false;
            }
        }

        /// <summary>
        /// Decides whether to contact the server, then runs the serial-number and entitlement
        /// steps. Without getEntitlement and with no pending language change it stops early while
        /// the last update is within EntitlementTimeToLive; in that case neither IsInitialized nor
        /// m_Initialized is set and no finished event is raised. A non-empty OldLanguage or
        /// getEntitlement forces the full run and clears OldLanguage. Exceptions are logged and
        /// also leave both flags unset.
        /// </summary>
        public void Initialize(bool getEntitlement = false)
        {
            if (m_Initialized)
                return;

            try
            {
                string oldLanguage = Settings.AppData.OldLanguage;
                if (!getEntitlement && (string.IsNullOrEmpty(oldLanguage)))
                {
                    //If current time is less than last update time + EntitlementTimeToLive (hours)
                    if (Utils.IsDateWithinRange(Settings.AppData.EntitlementUpdateTime, EntitlementTimeToLive))
                    {
                        System.Diagnostics.Debug.WriteLine("Initialize - Entitlement Info is up to date...");
                        return;
                    }
                }
                else
                {
                    Settings.AppData.OldLanguage = "";
                }

                // Snapshots are taken before any server call so VerifyEntitlementUpdate can tell
                // whether the product or serial-number validity changed.
                m_ProductId = ProductId;
                m_IsSNValid = IsSNValid;
                // SDKProfileId is -1 with no current entitlement and 0 when unset; only a positive
                // value replaces the earlier snapshot, e.g. current 0 keeps a snapshot of 4.
                m_SdkProfileId = (SDKProfileId > 0) ? SDKProfileId : m_SdkProfileId;

                EnsureFipsAlgorithm();

                Guid regToken = RegistrationToken;
                string sn = SerialNumber;

                // With neither a stored serial number nor a registration token, the server is
                // asked for a serial number tied to this machine's request; on failure the method
                // returns null, which the next check treats like empty.
                if (string.IsNullOrEmpty(sn) && Guid.Empty == regToken)
                {
                    sn = GetSerialNumberByMACAddress();
                }

                // A found serial number is activated only on first use. .Result blocks until a
                // handler completes taskSource and the value is discarded; a failure surfaces
                // through Settings.AppData.ActivationErrorCode and EntitlementErrorEvent instead.
                // The email argument is empty here.
                if (!string.IsNullOrEmpty(sn) && IsFirstTimeUse)
                {
                    var out1 =  CheckSerialNumber(sn, "").Result;
                }

                // Called while m_Initialized is still false, so AutoUpdateEntitlement always takes
                // its server path from here; the refresh must come before VerifyEntitlementUpdate
                // compares the new values with the snapshots above.
                if (getEntitlement)
                {
                    AutoUpdateEntitlement();
                    VerifyEntitlementUpdate();
                }

                // The static IsInitialized is the public view; m_Initialized guards re-entry and
                // is the one CreateSerialNumberResponse later clears.
                IsInitialized = true;
                m_Initialized = true;

                this.EntitlementUpdateFinishedEvent?.Invoke(null, null);
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Compares the state after an update with the snapshots from Initialize and raises events:
        /// update available whenever someone listens, expired when any of the four expiry
        /// conditions holds, and product changed when ProductId or IsSNValid differ. Any exception
        /// is logged and the remaining events are skipped.
        /// </summary>
        public void VerifyEntitlementUpdate()
        {
            try
            {
                Guid regToken = RegistrationToken;
                string dbSN = DBSerialNumber;

                // A new SDK profile is fetched when the id has grown past the snapshot or is 0.
                // Example: snapshot 3, current 5 fetches; snapshot 5, current 5 skips. With no
                // current entitlement the id is -1, which fails both tests unless the snapshot is
                // below -1.
                if (m_SdkProfileId < SDKProfileId || SDKProfileId == 0)
                {
                    if (AppProperties.Instance.IsSDKRequired)
                    {
                        // Blocks until UpdateSDKProfileResponse or an error handler completes
                        // taskSource; UpdateSDKProfile has already waited on the same result
                        // before returning.
                        var out1 = UpdateSDKProfile().Result;
                    }
                }

                if (EntitlementUpdateAvailableEvent != null)
                {
                    var args = new EventArgs<string>(ProductName);
                    this.EntitlementUpdateAvailableEvent(null, args);
                }
                if (IsServiceExpired || IsTrialExpiredState || !IsSNValid || (IsFreeProduct && IsSystemShield))
                {
                    this.ProductExpiredEvent?.Invoke(null, null);
                }

                this.m_IsFirstUse = false;
                // A registration token is requested only when the product does not require a
                // serial number, none is stored and no token exists yet; the returned task is not
                // awaited.
                if (!CheckForSerialNumber && string.IsNullOrEmpty(dbSN))
                {
                    if (Guid.Empty == regToken)
                    {
                        GetRegistrationToken();
                    }
                }
                // When this runs without Initialize having taken snapshots, they hold their
                // defaults, Guid.Empty and false, so a loaded product with a valid serial number
                // counts as a change.
                if (!m_ProductId.Equals(ProductId) || m_IsSNValid != IsSNValid)
                {
                    this.ProductChangedEvent?.Invoke(null, new EventArgs<object>(new object()));
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Looks up the registry path of the application whose id matches the parent entitlement
        /// and reads a string flag there from the 32-bit HKLM view. When the flag has the expected
        /// value, Controller.IsMacAddress is set and the current time plus a suffix is appended to
        /// m_MACAddress, so requests carry a value that differs from the hardware address. A
        /// missing key or value changes nothing; any other failure is logged.
        /// </summary>
        private static void IsMACAddressDisabled()
        {
            try
            {
                // First throws when no application matches, or the lambda throws when the parent
                // entitlement is still null; the catch logs it and leaves the address unchanged.
                var appInfo = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(m_ParentProductEntitlement.ApplicationId)).First();
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey k = rk.OpenSubKey(appInfo.TalneniaRegistryPath))
                    {
                        string flag = k?.GetValue("UseMeOnlyForQA")?.ToString();
                        if (!string.IsNullOrEmpty(flag))
                        {
                            if (flag.Equals("forSure"))
                            {
                                Controller.IsMacAddress = true;
                                // After the suffix is added the stored value no longer equals the
                                // hardware reading, so a second run in the same process does not
                                // append it again.
                                if (m_MACAddress.Equals(GetMACAddress()))
                                {
                                    m_MACAddress += DateTime.Now.ToString() + "-QATESTING";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Reads the eCommId and product id strings stored under the application's registry path in
        /// the 32-bit HKLM view. Both out values start empty and stay empty when their value is
        /// missing. The return is true only when the key exists; it is false when the key is
        /// missing or any step throws, e.g. First on an unknown appId. Both callers ignore the
        /// return and test the out strings instead.
        /// </summary>
        private static bool ReadLegacyProductInfo(Guid appId, out string eCommId, out string productId)
        {
            bool bResult = false;
            eCommId = "";
            productId = "";
            try
            {
                var appInfo = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(appId)).First();

                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey k = rk.OpenSubKey(appInfo.TalneniaRegistryPath))
                    {
                        if (k != null)
                        {
                            if (k?.GetValue(Ent_ECommId) != null)
                            {
                                eCommId = k?.GetValue(Ent_ECommId).ToString();
                            }
                            if (k?.GetValue(Ent_ProductId) != null)
                            {
                                productId = k?.GetValue(Ent_ProductId).ToString(); ;
                            }
                            bResult = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Controller.Log("Legacy Read Exception: ", exc, LogCategory.Exception, LogPriority.Low);
            }
            return bResult;
        }

        /// <summary>
        /// If the LSA FIPS policy value is 1, managed algorithms are allowed for this process only;
        /// the system policy in HKLM is left as it is. A missing key or value makes int.Parse
        /// throw. That is logged.
        /// </summary>
        private void EnsureFipsAlgorithm()
        {
            RegistryKey k = null;
            try
            {
                k = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy");
                if (int.Parse(k?.GetValue("Enabled").ToString()) == 1)
                {
                    AppContext.SetSwitch("Switch.System.Security.Cryptography.UseLegacyFipsThrow", false);
                }
                return;
            }
            catch (Exception exc)
            {
                Controller.Log("EnsureFipsAlgorithm Exception: ", exc, LogCategory.Exception, LogPriority.Low);
                return;
            }
            finally
            {
                // Closes the key on every path, including when the parse throws; k stays null when
                // the key is missing, which the null-conditional call allows.
                k?.Close();
            }
        }

        /// <summary>
        /// Builds the About panel data from ProductClerk's entitlement response, or returns null
        /// when no reload has built ProductClerk. ExpiryDateTicks holds the expiration date as a
        /// tick-count string, cleared to empty when the server date equals SqlDateTime.MinValue,
        /// which this code treats as having no expiry date.
        /// </summary>
        public static AboutInfo GetAboutInfo()
        {
            if (ProductClerk == null)
                return null;

            var ai = new AboutInfo();

            string expiryDate = "";
            DateTime expire = ProductClerk.EntitlementResponse.ExpirationDate;

            expiryDate = expire.Ticks.ToString();

            if (SqlDateTime.MinValue == ProductClerk.EntitlementResponse.ExpirationDate)
                expiryDate = "";

            if (!String.IsNullOrEmpty(expiryDate))
                ai.ExpiryDate = Utils.GetDateString(expiryDate);
            ai.ExpiryDateTicks = expiryDate;
            ai.SerialNumber = DBSerialNumber;
            ai.IsOngoing = false;

            // The status branches are tested in order: a valid serial number with a date, an
            // invalid serial number with a stored one, no date and no serial number, then trial
            // state. Example: a date 10 days ahead sets TimeRemaining to "10"; a past date with no
            // serial number gives the Expired text, with a serial number the free-product text.
            if (!String.IsNullOrEmpty(expiryDate) && ProductClerk.EntitlementResponse.IsSNValid)
            {
                var date = Utils.ConvertToDate(expiryDate);
                if (date > Utils.DateTimeNow)
                {
                    var timeSpan = date - Utils.DateTimeNow;
                    // TimeSpan.Days drops the partial day, so 2 days and 23 hours shows "2".
                    ai.TimeRemaining = timeSpan.Days.ToString();
                }
                else
                {
                    if (!IsSerialNumberExist)
                        ai.TimeRemaining = Resources.Resources.Resources.Expired;
                    else
                        ai.TimeRemaining = Resources.Resources.Resources.FreeProduct;
                }

                // Compares calendar years only: an expiry year 51 years after the current year
                // marks the license as ongoing, 50 does not.
                if ((date.Year - Utils.DateTimeNow.Year) > 50)
                    ai.IsOngoing = true;
            }
            else if (!ProductClerk.EntitlementResponse.IsSNValid && IsSerialNumberExist)
            {
                ai.IsOngoing = true;
                ai.ServiceStatus = Resources.Resources.Resources.Product_License_Error;
            }
            else if (String.IsNullOrEmpty(expiryDate) && !IsSerialNumberExist)
            {
                ai.ServiceStatus = Resources.Resources.Resources.Ongoing;
                ai.IsOngoing = true;
            }
            else if (IsTrialState)
            {
                ai.ServiceStatus = Resources.Resources.Resources.Product_TrialVersion;
                ai.IsOngoing = true;
            }

            return ai;
        }

        /// <summary>
        /// Empty when no current entitlement has been loaded; beta builds get " BETA" appended to
        /// the product name.
        /// </summary>
        public static string GetProductName()
        {
            if (m_CurrentProductEntitlement == null)
                return "";
            string productName = ProductName;
            if (Controller.IsBetaVersion)
            {
                productName = productName + " BETA";
            }
            return productName;
        }

        /// <summary>
        /// A positive CheckRepairCountLimit caps repairs: with limit 3 and RepairCount 3, repair is
        /// refused whatever AllowRepair says. A limit of 0, which is also what a missing or
        /// non-numeric feature gives, means no cap, and AllowRepair alone decides.
        /// </summary>
        private static bool IsRepairAllowed()
        {
            int iTrial = GetFeatureInt(EntitlementFeatureType.CheckRepairCountLimit);
            if ((iTrial > 0) && (Settings.AppData.RepairCount >= iTrial))
            {
                return false;
            }
            else
            {
                return IsFeatureEnabled(EntitlementFeatureType.AllowRepair);
            }
        }

        /// <summary>
        /// Builds a fresh entitlement set for every application in ApplicationIdList from the given
        /// host: one product request each, with no serial number, the UI culture as language, and
        /// the list's fixed product id, eCommId and version. The database file path moves to the
        /// application location folder. When a response was stored, the host is kept for later
        /// calls and the SDK profile is fetched, blocking until it completes.
        /// </summary>
        public void CreateEntitlement(string host)
        {
            string localAppPath = TalneniaFolderPaths.AppLocation;
            this.DBFileName = Path.Combine(localAppPath, ControllerConstants.AppDatabaseName);
            var apps = ApplicationConstants.ApplicationIdList.Values.ToArray();

            AppProperties.Instance.SetApplicationInfo(TalneniaFolderPaths.SystemMechanicExecutableName.ToLower());

            var entitlementRequest = new EntitlementRequest();
            entitlementRequest.ProductRequest = new List<EntitlementRequest>();

            for (int i = 0; i < apps.Length; i++)
            {
                var productRequest = new EntitlementRequest();
                productRequest.SerialNumber = "";
                productRequest.LanguageCode = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                // new Guid throws on a malformed id string; nothing in this method catches it, so
                // the exception leaves CreateEntitlement.
                productRequest.ProductId = new Guid(apps[i].ProductId);
                productRequest.ECommId = new Guid(apps[i].ECommId);
                productRequest.ApplicationId = apps[i].ApplicationId;
                productRequest.ProductVersion = apps[i].Version;

                entitlementRequest.ProductRequest.Add(productRequest);
            }

            CreateNewEntitlement(host, entitlementRequest);
            if (AppDBController.Instance.EntitlementData.EntitlementResponse != null)
            {
                m_HostUrl = host;
                var out1 = UpdateSDKProfile().Result;
            }
        }

        /// <summary>
        /// Replaces the cached EntitlementData with a new object holding only the host, then asks
        /// the server for all product entitlements; InsertEntitlement stores the reply if one is
        /// raised. The handlers are attached just around the request, so only events raised during
        /// GetEntitlementByProduct reach them.
        /// </summary>
        private void CreateNewEntitlement(string host, EntitlementRequest request)
        {
            lock (AppLockObject)
            {
                try
                {
                    EntitlementManager manager = EntitlementManager.Instance;
                    manager.Initialize(host);
                    AppDBController.Instance.EntitlementData = new EntitlementData();
                    AppDBController.Instance.EntitlementData.HostUrl = host;

                    manager.GetEntitlementsByProductEvent += this.InsertEntitlement;
                    manager.ErrorEvent += this.EntitlementErrorResponse;

                    string requestJsonStr = JsonConvert.SerializeObject(request);
                    System.IO.File.WriteAllText("c:\\talneniaPMSLog.txt", requestJsonStr);
                    manager.GetEntitlementByProduct(request);

                    manager.GetEntitlementsByProductEvent -= this.InsertEntitlement;
                    manager.ErrorEvent -= this.EntitlementErrorResponse;
                    return;
                }
                catch (Exception exc)
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the whole server reply and stamps the update time as a tick string; nothing is
        /// written to the database file here, CreateEntitlement's later SDK step saves it.
        /// </summary>
        private void InsertEntitlement(Object o, EventArgs<EntitlementResponseMessage> entResMsg)
        {
            try
            {
                AppDBController.Instance.EntitlementData.EntitlementResponse = entResMsg.Item;
                AppDBController.Instance.EntitlementData.ProductUpdateDate = Utils.DateTimeNow.Ticks.ToString();
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Sends one request covering every cached product and routes the reply to the given
        /// handlers, which are attached only for the duration of the call. taskSource is replaced
        /// first so the handlers complete this call's task. When a serial number is required but
        /// neither stored nor obtainable, the task gets "false" yet the request is still sent, and
        /// a later handler result is ignored by TrySetResult.
        /// </summary>
        private Task<string> UpdateEntitlement(EventHandler<EventArgs<EntitlementResponseMessage>> handleEntitlement,
                                                EventHandler<EventArgs<Dictionary<string, string>>> errorHandle)
        {
            taskSource = new TaskCompletionSource<string>();
            lock (AppLockObject)
            {
                try
                {
                    if ((string.IsNullOrEmpty(SerialNumber) && CheckForSerialNumber) &&
                       (string.IsNullOrEmpty(GetSerialNumberByMACAddress())))
                    {
                        if (taskSource != null)
                        {
                            taskSource.TrySetResult("false");
                        }
                    }

                    EntitlementManager manager = EntitlementManager.Instance;
                    // Uses m_HostUrl, so cached data or CreateEntitlement must have set it before
                    // this call.
                    manager.Initialize(m_HostUrl);
                    if (handleEntitlement != null)
                        manager.GetEntitlementsByProductEvent += handleEntitlement;

                    if (errorHandle != null)
                        manager.ErrorEvent += errorHandle;

                    // Built inside the lock from the cached product responses, so it includes what
                    // earlier handlers wrote.
                    var request = CreateMultipleEntitlementRequest();
                    manager.GetEntitlementByProduct(request);
                    if (handleEntitlement != null)
                        manager.GetEntitlementsByProductEvent -= handleEntitlement;

                    if (errorHandle != null)
                        manager.ErrorEvent -= errorHandle;
                }
                catch (Exception exc)
                {
                     Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                    if (taskSource != null)
                    {
                        taskSource.TrySetResult("false");
                    }
                }
            }
            return taskSource.Task;
        }

        /// <summary>
        /// Once initialized, this only reloads the clerks for the current application from the
        /// database; before that it asks the server and lets UpdateCurrentEntitlement apply the
        /// reply. The returned task is dropped, so the caller never waits on taskSource.
        /// </summary>
        public void AutoUpdateEntitlement()
        {
            if (m_Initialized)
            {
                ReloadClerk(m_CurrentProductEntitlement.ApplicationId);
            }
            else
            {
                UpdateEntitlement(this.UpdateCurrentEntitlement, EntitlementErrorResponse);
            }
        }

        /// <summary>
        /// Applies a full server reply: picks the entries for the current and parent applications,
        /// writes both to the registry, compares them and the whole feature list with what was
        /// loaded, then saves the reply, reloads the clerks and stamps the update time.
        /// ProductChangedEvent fires only when a serial number was stored before and something
        /// differed. A reply without product entries, or missing either needed entry, returns
        /// without completing taskSource.
        /// </summary>
        private void UpdateCurrentEntitlement(Object o, EventArgs<EntitlementResponseMessage> entResMsg)
        {
            if (entResMsg == null || entResMsg.Item == null)
                return;
            try
            {
                EntitlementResponseMessage erm = null;
                EntitlementResponseMessage parentErm = null;
                EntitlementResponseMessage responseMsg = entResMsg.Item;
                if (responseMsg.ProductResponse != null && responseMsg.ProductResponse.Count > 0)
                {
                    foreach (EntitlementResponseMessage item in responseMsg.ProductResponse)
                    {
                        // No break: with duplicate application ids the last matching entry wins.
                        // When the parent is the current application itself, as after
                        // ReloadClerk's fallback, one entry fills both.
                        if (item.ApplicationId.Equals(m_CurrentProductEntitlement.ApplicationId))
                            erm = item;
                        if (item.ApplicationId.Equals(m_ParentProductEntitlement.ApplicationId))
                            parentErm = item;
                    }

                }
                else
                {
                    return;
                }
                if (erm == null || parentErm == null)
                    return;
                
                var oldSN = SerialNumber;

                // Email activation is recorded only when the product id changed while there is no
                // serial number either stored or in the reply.
                if (!erm.ProductId.Equals(ProductId) && string.IsNullOrEmpty(oldSN) && string.IsNullOrEmpty(erm.SerialNumber))
                {
                    Settings.AppData.IsEmailActivation = IsEmailActivation(erm);
                }

                // freeProduct is false for both, so the product id is written to the registry as
                // well.
                UpdateUserDatabase(erm, false);
                UpdateUserDatabase(parentErm, false);

                // Keeps a known SDK profile id when the server sent 0 for an application that
                // needs the SDK, in both the product entry and the top-level reply, so the
                // comparison and the saved data do not see it as reset.
                if (AppProperties.Instance.IsSDKRequired && SDKProfileId > 0 && erm.SDKProfileId == 0)
                {
                    erm.SDKProfileId = SDKProfileId;
                    responseMsg.SDKProfileId = SDKProfileId;
                }

                // The comparisons must run before the reply replaces the stored data and before
                // ReloadClerk swaps m_CurrentProductEntitlement; done later, they would compare
                // the new data with itself.
                bool bEntEqual = IsEntitlementEqual(erm, m_CurrentProductEntitlement);
                bool bParentEntEqual = IsEntitlementEqual(parentErm, m_ParentProductEntitlement);
                bool bListEqual = IsEntitlementListEqual(responseMsg, EntitlementFeaturesClerk.EntitlementResponse);

                // Replaces the whole cached reply, including entries for applications other than
                // the current and parent ones.
                AppDBController.Instance.EntitlementData.EntitlementResponse = responseMsg;

                AppDBController.Instance.SaveEntitlementData(this.DBFileName);
                // ReloadClerk starts by calling AppDBController's ReloadEntitlement, so the data
                // is saved first.
                ReloadClerk(m_CurrentProductEntitlement.ApplicationId);
                // This timestamp is what lets a later Initialize skip the server while
                // EntitlementTimeToLive lasts.
                Settings.AppData.EntitlementUpdateTime = Utils.DateTimeNow;

                // A first activation, with no serial number stored before, never raises
                // ProductChangedEvent here.
                if (!String.IsNullOrEmpty(oldSN))
                {
                    if (!bEntEqual || !bParentEntEqual || !bListEqual)
                    {
                        this.ProductChangedEvent?.Invoke(null, new EventArgs<object>(new object()));
                    }
                }
                if (taskSource != null)
                {
                    taskSource.TrySetResult("true");
                }
            }
            catch(Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                if (taskSource != null)
                {
                    taskSource.TrySetResult("false");
                }
            }
        }

        /// <summary>
        /// Fetches the SDK profile for the first application in ApplicationIdList that needs the
        /// SDK, or the main executable's entry when none does, sending only its version. Unlike the
        /// other calls it reads taskSource.Task.Result after releasing the lock to log the outcome,
        /// so by the time it returns the task is already complete.
        /// </summary>
        private Task<string> UpdateSDKProfile()
        {
            taskSource = new TaskCompletionSource<string>();
            lock (AppLockObject)
            {
                try
                {
                    var apps = ApplicationConstants.ApplicationIdList.Values.ToArray();
                    ApplicationInfo sdkApp = null;
                    foreach(ApplicationInfo appInfo in apps)
                    {
                        if (appInfo.IsSDKRequired)
                        {
                            sdkApp = appInfo;
                            break;
                        }
                    }

                    if (sdkApp == null)
                    {
                        // The indexer throws KeyNotFoundException when the key is absent; the
                        // catch below then completes the task with "false".
                        sdkApp = ApplicationConstants.ApplicationIdList[TalneniaFolderPaths.SystemMechanicExecutableName];
                    }

                    EntitlementManager manager = EntitlementManager.Instance;
                    manager.Initialize(m_HostUrl);
                    manager.GetSDKProfileEvent += this.UpdateSDKProfileResponse;
                    manager.ErrorEvent += this.EntitlementErrorResponse;

                    var request = new EntitlementRequest { ProductVersion = sdkApp.Version };
                    manager.GetSDKProfile(request);

                    manager.GetSDKProfileEvent -= this.UpdateSDKProfileResponse;
                    manager.ErrorEvent -= this.EntitlementErrorResponse;
                }
                catch
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), LogCategory.Exception, LogPriority.Low);
                    if (taskSource != null)
                    {
                        taskSource.TrySetResult("false");
                    }
                }
            }
            Controller.Log(CommonUtil.GetCurrentMethodName() + " Entitlement SDK Profile return: " + taskSource.Task.Result, LogCategory.Info, LogPriority.None);
            return taskSource.Task;
        }

        /// <summary>
        /// Copies the profile and its id into the cached data and saves the file before completing
        /// the task with "true"; the id is set on the top-level reply. Any failure, including a
        /// missing top-level reply, completes it with "false".
        /// </summary>
        private void UpdateSDKProfileResponse(Object o, EventArgs<EntitlementResponseMessage> entResMsg)
        {
            try
            {
                var profileResponse = entResMsg.Item;
                AppDBController.Instance.EntitlementData.SDKProfile = profileResponse.SDKProfile;
                AppDBController.Instance.EntitlementData.EntitlementResponse.SDKProfileId = profileResponse.SDKProfileId;
                AppDBController.Instance.SaveEntitlementData(this.DBFileName);

                if (taskSource != null)
                {
                    taskSource.TrySetResult("true");
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                if (taskSource != null)
                {
                    taskSource.TrySetResult("false");
                }
            }
        }

        /// <summary>
        /// Returns the current hardware reading, or empty when that read fails. When the reading is
        /// non-empty and differs case-insensitively from the stored one, the setting is updated and
        /// the change logged. An empty reading keeps the old setting but still returns empty; a
        /// null stored value makes ToLower throw, which is logged and the fresh reading is returned
        /// unstored.
        /// </summary>
        private static string GetMACAddress()
        {
            string oldMacAddress = string.Empty;
            string macAddress = string.Empty;
            try
            {
                oldMacAddress = Settings.AppData.MACAddress;
                macAddress = Utils.GetMACAddress();

                // There could be case the OS shows VM MAC address at the first time.
                // Then user connect a real NIC and the OS shows NIC MAC address.
                // In this case, we should update the MAC address.

                if (!string.IsNullOrEmpty(macAddress) && !macAddress.ToLower().Equals(oldMacAddress.ToLower()))
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName() + " Updated to: " + macAddress + ", Old: " + oldMacAddress, LogCategory.Info, LogPriority.Low);
                    Settings.AppData.MACAddress = macAddress;
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }

            return macAddress;
        }

        /// <summary>
        /// With no feature clerk GetFeature throws, and the URL falls back to an empty string.
        /// </summary>
        public string GetBPActivationURL()
        {
            string url;
            try
            {
                url = GetFeature(EntitlementFeatureType.BP_bypass_location);
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                url = string.Empty;
            }
            return url;
        }

        /// <summary>
        /// A product counts as available when its version feature is non-empty; any name other than
        /// the three product-name constants gives false.
        /// </summary>
        public bool IsProductAvailable(string productName)
        {
            bool bRet = false;
            try
            {
                if (productName.Equals(CommonConstants.SystemMechanic))
                {
                    string version = (GetFeature(EntitlementFeatureType.SM_Version));
                    bRet = !string.IsNullOrEmpty(version);
                }
                else if (productName.Equals(CommonConstants.PrivacyGuardian))
                {
                    string version = (GetFeature(EntitlementFeatureType.PG_Version));
                    bRet = !string.IsNullOrEmpty(version);
                }
                else if (productName.Equals(CommonConstants.MalwareKiller))
                {
                    string version = (GetFeature(EntitlementFeatureType.MK_Version));
                    bRet = !string.IsNullOrEmpty(version);
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
            return bRet;
        }

        /// <summary>
        /// Asks the server synchronously for a serial number for this machine's request and parses
        /// the JSON reply. If a serial number comes back, its values go to the registry and the
        /// reply may become the current entitlement. Returns the serial number, possibly empty, or
        /// null when any step throws.
        /// </summary>
        public string GetSerialNumberByMACAddress()
        {
            lock (AppLockObject)
            {
                try
                {
                    EntitlementManager manager = EntitlementManager.Instance;
                    manager.Initialize(m_HostUrl);
                    manager.ErrorEvent += this.EntitlementErrorResponse;

                    var request = CreateEntitlementRequest();
                    string entStr = manager.GetSyncSerialNumberByAppId(request).ToString();

                    var entResponse = GetEntitlementResponse(entStr);

                    if (!string.IsNullOrEmpty(entResponse.SerialNumber))
                    {
                        foreach (var er in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
                        {
                            if (er.ApplicationId.Equals(entResponse.ApplicationId))
                            {
                                // The loop only tests membership: the parsed reply becomes current
                                // only when its application id is among the cached product
                                // responses.
                                m_CurrentProductEntitlement = entResponse;
                            }
                        }
                        UpdateUserDatabase(entResponse, false);
                    }
                    manager.ErrorEvent -= this.EntitlementErrorResponse;

                    return entResponse.SerialNumber;
                }
                catch (Exception exc)
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                }
            }
            return null;
        }

        /// <summary>
        /// Activates a serial number, with an optional email, for the current application. The task
        /// ends with the serial number on success, the error code string from
        /// ActivationErrorResponse on a server error ("2" when no code was sent), "7" when sending
        /// throws, or an empty string when the reply handler throws.
        /// </summary>
        public Task<string> CheckSerialNumber(string serialNumber, string emailAddress)
        {
            taskSource = new TaskCompletionSource<string>();
            lock (AppLockObject)
            {
 
                try
                {
                    EntitlementManager manager = EntitlementManager.Instance;
                    manager.Initialize(m_HostUrl);
                    manager.CreateSerialNumberByAppIdEvent += this.CreateSerialNumberResponse;
                    manager.ErrorEvent += this.ActivationErrorResponse;

                    // The request starts from the current entitlement, and the given serial number
                    // and email then override its values.
                    var request = CreateEntitlementRequest();
                    request.EmailAddress = emailAddress;
                    request.SerialNumber = serialNumber;
                    manager.CreateSerialNumberByAppId(request);

                    manager.CreateSerialNumberByAppIdEvent -= this.CreateSerialNumberResponse;
                    manager.ErrorEvent -= this.ActivationErrorResponse;
                }
                catch (Exception exc)
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Medium);
                    if (taskSource != null)
                    {
                        taskSource.TrySetResult("7");
                    }
                }
            }
            return taskSource.Task;
        }

        /// <summary>
        /// On a non-empty serial number it may switch the current entitlement, using the same
        /// membership test as GetSerialNumberByMACAddress, writes the reply to the registry
        /// including the product id, clears m_Initialized and completes the task with the serial
        /// number. An empty serial number is handled as an activation error with no details, which
        /// completes the task with code "2".
        /// </summary>
        private void CreateSerialNumberResponse(Object o, EventArgs<EntitlementResponseMessage> entitlementResponse)
        {
            try
            {
                var sn = entitlementResponse.Item.SerialNumber;
                if (!string.IsNullOrEmpty(sn))
                {
                    foreach (var er in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
                    {
                        if (er.ApplicationId.Equals(entitlementResponse.Item.ApplicationId))
                        {
                            m_CurrentProductEntitlement = entitlementResponse.Item;
                        }
                    }

                    UpdateUserDatabase(entitlementResponse.Item);

                    m_Initialized = false; // We need to update the entitlement after activation
                    taskSource.TrySetResult(sn);
                }
                else
                {
                    ActivationErrorResponse(null, null);
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Medium);
                if (taskSource != null)
                {
                    taskSource.TrySetResult("");
                }
            }
        }

        /// <summary>
        /// Requests a registration token for the current application; the task ends with the
        /// token's string form, "false" from EntitlementErrorResponse, or an empty string when
        /// sending or handling throws.
        /// </summary>
        public Task<string> GetRegistrationToken()
        {
            taskSource = new TaskCompletionSource<string>();
            lock (AppLockObject)
            {

                try
                {
                    EntitlementManager manager = EntitlementManager.Instance;
                    manager.Initialize(m_HostUrl);
                    manager.GetRegistrationTokenEvent += this.GetRegistrationTokenResponse;
                    manager.ErrorEvent += this.EntitlementErrorResponse;

                    var request = CreateEntitlementRequest();
                    manager.GetRegistrationToken(request);

                    manager.GetRegistrationTokenEvent -= this.GetRegistrationTokenResponse;
                    manager.ErrorEvent -= this.EntitlementErrorResponse;
                }
                catch
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName(), LogCategory.Exception, LogPriority.Low);
                    taskSource.TrySetResult("");
                }
            }
            return taskSource.Task;
        }

        private void GetRegistrationTokenResponse(Object o, EventArgs<EntitlementResponseMessage> entitlementResponse)
        {
            try
            {
                string token = entitlementResponse.Item.RegistrationToken.ToString();
                // freeProduct defaults to false, so the product id in the reply is written to the
                // registry too.
                UpdateUserDatabase(entitlementResponse.Item);
                taskSource.TrySetResult(token);
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                taskSource.TrySetResult("");
            }
        }

        /// <summary>
        /// Forwards the error map to listeners, logs every key and value, and completes taskSource
        /// with "false". errors and its Item are dereferenced without a null check, so callers must
        /// pass a filled map.
        /// </summary>
        private void EntitlementErrorResponse(Object o, EventArgs<Dictionary<string, string>> errors)
        {
            if (EntitlementErrorEvent != null)
            {
                this.EntitlementErrorEvent(AppDBController.Instance, errors);
            }

            string str = "";
            foreach (var key in errors.Item.Keys)
            {
                // Each pair ends with "\n\r", so two errors a and b become "a: x\n\rb: y\n\r" in
                // the log.
                str += key + ": " + errors.Item[key] + "\n\r";
            }
            Controller.Log(CommonUtil.GetCurrentMethodName() + str, LogCategory.Exception, LogPriority.Medium);

            if (taskSource != null)
            {
                taskSource.TrySetResult("false");
            }
        }

        /// <summary>
        /// Accepts a null errors argument, which CreateSerialNumberResponse passes: the code then
        /// stays "2" and the log text "None". Otherwise listeners get the map and a "code" key
        /// replaces the default. A non-numeric code stores 0 in ActivationErrorCode, since TryParse
        /// sets its out value to 0 on failure, while the task still gets the raw string. Example:
        /// code "5" gives setting 5 and result "5"; code "x" gives 0 and "x".
        /// </summary>
        private void ActivationErrorResponse(Object o, EventArgs<Dictionary<string, string>> errors)
        {
            string str = "None";
            string code = "2";

            if (errors != null)
            {
                if (EntitlementErrorEvent != null)
                {
                    this.EntitlementErrorEvent(AppDBController.Instance, errors);
                }
                foreach (var key in errors.Item.Keys)
                {
                    // str starts as "None", so pairs are appended after it, e.g. "Nonecode:
                    // 5\n\r".
                    str += key + ": " + errors.Item[key] + "\n\r";
                    if (key.Equals("code"))
                    {
                        code = errors.Item[key];
                    }
                }
            }

            int ret = 2;
            int.TryParse(code, out ret);
            Settings.AppData.ActivationErrorCode = ret;
            Controller.Log(CommonUtil.GetCurrentMethodName() + str, LogCategory.Exception, LogPriority.Medium);

            if (taskSource != null)
            {
                taskSource.TrySetResult(code);
            }
        }

        /// <summary>
        /// Returns 0 when the feature is missing or not a number, or when GetFeature throws, e.g.
        /// before the feature clerk exists; the two failure cases log under different categories.
        /// </summary>
        public static int GetFeatureInt(EntitlementFeatureType featureType)
        {
            int ret = 0;
            try
            {
                if (!int.TryParse(GetFeature(featureType), out ret))
                    Controller.Log(CommonUtil.GetCurrentMethodName() + " GetFeatureInt Failed: " + featureType.ToString(), LogCategory.Info, LogPriority.None);
            }
            catch
            {
                Controller.Log(CommonUtil.GetCurrentMethodName() + " : " + featureType.ToString(), LogCategory.Exception, LogPriority.Low);
            }
            return ret;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case with surrounding whitespace;
        /// anything else, including "1", gives false and an info log entry. An exception, such as a
        /// missing feature clerk, also gives false.
        /// </summary>
        private static bool IsFeatureEnabled(EntitlementFeatureType featureType)
        {
            bool isEnabled = false;
            try
            {
                if (!bool.TryParse(GetFeature(featureType), out isEnabled))
                    Controller.Log(CommonUtil.GetCurrentMethodName() + " IsFeatureEnabled Failed: " + featureType.ToString(), LogCategory.Info, LogPriority.None);
            }
            catch(Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName() + " : " + featureType.ToString() + " " + exc.ToString(), LogCategory.Exception, LogPriority.Low);
            }
            return isEnabled;
        }

        /// <summary>
        /// Returns false only for a real difference. A new entry with no features or no product
        /// name, or one for another application, counts as equal, so it cannot raise
        /// ProductChangedEvent. Otherwise each listed field is compared, then the feature lists;
        /// e.g. identical values except ExpirationDate give false.
        /// </summary>
        private bool IsEntitlementEqual(EntitlementResponseMessage newE, EntitlementResponseMessage oldE)
        {
            if (newE.Entitlements == null || newE.Entitlements.Count == 0 || String.IsNullOrEmpty(newE.ProductName))
                return true;

            if (newE.ApplicationId != oldE.ApplicationId)
                return true;

            if (newE.ProductId != oldE.ProductId ||
                newE.ECommId != oldE.ECommId ||
                newE.SerialNumber != oldE.SerialNumber ||
                newE.IsSNValid != oldE.IsSNValid ||
                newE.ExpirationDate != oldE.ExpirationDate ||
                newE.BrandId != oldE.BrandId ||
                newE.ProductName != oldE.ProductName ||
                newE.ProductIcon != oldE.ProductIcon ||
                newE.InstallType != oldE.InstallType ||
                newE.SDKProfileId != oldE.SDKProfileId ||
                newE.ProductVersion != oldE.ProductVersion
               )
            {
                return false;
            }

            return IsEntitlementListEqual(newE, oldE);
        }

        /// <summary>
        /// Two one-way passes: every old key must exist in the new list with the same Data text,
        /// then every new key in the old list. With equal counts the second pass catches duplicate
        /// keys, e.g. old [A, A] against new [A, B]: the first pass finds A twice, the second
        /// misses B. Both Entitlements lists must be non-null.
        /// </summary>
        private bool IsEntitlementListEqual(EntitlementResponseMessage newE, EntitlementResponseMessage oldE)
        {
            bool bEqual = true;

            if (oldE.Entitlements.Count != newE.Entitlements.Count)
                return false;

            foreach (var oldEntVal in oldE.Entitlements)
            {
                var newEntVal = newE.Entitlements.Find(i => i.Key == oldEntVal.Key);
                if (newEntVal == null || !newEntVal.Data.ToString().Equals(oldEntVal.Data.ToString()))
                {
                    bEqual = false;
                    break;
                }
            }

            if (bEqual)
            {
                foreach (var newEntVal in newE.Entitlements)
                {
                    var oldEntVal = oldE.Entitlements.Find(i => i.Key == newEntVal.Key);
                    if (oldEntVal == null || !newEntVal.Data.ToString().Equals(oldEntVal.Data.ToString()))
                    {
                        bEqual = false;
                        break;
                    }
                }
            }


            return bEqual;
        }

        /// <summary>
        /// A null string gives null; malformed JSON makes JObject.Parse throw, which reaches the
        /// caller's catch.
        /// </summary>
        private static EntitlementResponseMessage GetEntitlementResponse(string entitlementStr)
        {
            if (entitlementStr != null)
            {
                JObject entitlementResult = JObject.Parse(entitlementStr);

                EntitlementManager manager = EntitlementManager.Instance;
                return manager.GetEntitlementResponse(entitlementResult);
            }
            return null;
        }

        /// <summary>
        /// Writes the reply's identity values under the application's registry path in the 32-bit
        /// HKLM view, opened for writing. The serial number is always written, as empty when
        /// missing; brand, product id and eCommId only when not Guid.Empty, product id only when
        /// freeProduct is false, and email only when non-empty. A missing key skips every write,
        /// and failures are logged. CheckForUpdate is stamped after the try in every case.
        /// </summary>
        private void UpdateUserDatabase(EntitlementResponseMessage entitlementResponse, bool freeProduct = false)
        {
            try
            {
                // First throws for an application id missing from ApplicationIdList; nothing is
                // written and the exception is logged.
                var appInfo = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(entitlementResponse.ApplicationId)).First();
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey k = rk.OpenSubKey(appInfo.TalneniaRegistryPath, true))
                    {
                        var serialNum = entitlementResponse.SerialNumber;
                        if (string.IsNullOrEmpty(serialNum))
                        {
                            serialNum = "";
                        }
                        if (k != null)
                        {
                            k?.SetValue(Ent_SerialNumber, serialNum);
                        }

                        //ios-588 & ios-761 talnenia Scan as separate product
                        if (!Guid.Empty.Equals(entitlementResponse.BrandId))
                        {
                            if (k != null)
                            {
                                k?.SetValue(Ent_BrandId, entitlementResponse.BrandId.ToString());
                            }
                        }

                        if (Guid.Empty != entitlementResponse.ProductId)
                        {
                            if (!freeProduct)
                            {
                                if (k != null)
                                {
                                    k?.SetValue(Ent_ProductId, entitlementResponse.ProductId.ToString());
                                }
                            }
                        }
                        if (Guid.Empty != entitlementResponse.ECommId)
                        {
                            if (!string.IsNullOrEmpty(entitlementResponse.SerialNumber))  // Talnenia 13 ecommid if has serial number
                            {
                                if (k != null)
                                {
                                    k?.SetValue(Ent_ECommId, entitlementResponse.ECommId.ToString());
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(entitlementResponse.EmailAddress))
                        {
                            if (k != null)
                            {
                                k?.SetValue(Ent_Email, entitlementResponse.EmailAddress);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
            Settings.AppData.CheckForUpdate = System.DateTime.Now;
        }

        /// <summary>
        /// Reloads the cached data and returns the first product response with this product id, or
        /// null when none matches.
        /// </summary>
        private static EntitlementResponseMessage GetEntitlement(Guid productID)
        {
            AppDBController.Instance.ReloadEntitlement();
            foreach (var er in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
            {
                if (er.ProductId.Equals(productID))
                {
                    return er;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares the installed executable's product version with the server's version for this
        /// product id. Returns true only when the server version is strictly higher: server 21.3
        /// against installed 21.2.1 gives CompareTo 1, so true. Equal versions, a missing install
        /// location or file, an unparsable version string or an unknown product id all give false.
        /// </summary>
        public static bool IsNewVersionAvailable(string productName, string uninstallGUID, string productID)
        {
            int offset = 0;
            // The lower-cased product name plus ".exe" is the executable file name looked for
            // under the install location.
            string exeName = productName.ToLower() + ".exe";
            string presentProductVersion = "";
            try
            {
                string productInstallLocation = CommonUtil.GetUninstallRegistryValue(uninstallGUID, "InstallLocation");
                if (string.IsNullOrEmpty(productInstallLocation))
                {
                    return false;
                }
                string installedProductExecutablePath = Path.Combine(productInstallLocation, exeName);

                if (File.Exists(installedProductExecutablePath))
                {
                    presentProductVersion = FileVersionInfo.GetVersionInfo(installedProductExecutablePath).ProductVersion;

                    // GetEntitlement returns null for an unknown product id, so this line throws
                    // and the catch leaves offset at 0.
                    string serverProductVersion = GetEntitlement(new Guid(productID)).ProductVersion;
                    if (!string.IsNullOrEmpty(presentProductVersion) && !string.IsNullOrEmpty(serverProductVersion))
                    {
                        var currentVersion = new Version(presentProductVersion);
                        var serverVersion = new Version(serverProductVersion);
                        offset = serverVersion.CompareTo(currentVersion);
                    }
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }

            return (offset > 0);
        }

        /// <summary>
        /// Maps an application id to its product id in the freshly reloaded data; the first
        /// matching entry wins, and no match or an exception gives Guid.Empty.
        /// </summary>
        public static Guid GetAbsoluteProductId(Guid appId)
        {
            Guid productId;
            try
            {
                AppDBController.Instance.ReloadEntitlement();
                foreach (var er in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
                {
                    productId = er.ApplicationId;
                    if (productId.Equals(appId))
                    {
                        productId = er.ProductId;
                        return productId;
                    }
                }
                productId = Guid.Empty;
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
                productId = Guid.Empty;
            }
            return productId;
        }

        /// <summary>
        /// Rebuilds the static view from reloaded data: EntitlementFeaturesClerk from the top-level
        /// reply, ProductClerk and m_CurrentProductEntitlement from the entry for appId, the parent
        /// from the fixed parent application id, and PriorityEntitlement from the KeyPriority 1
        /// entry. The parent falls back to current and the priority to parent. None of these fields
        /// is reset first except PriorityEntitlement, so with no entry for appId, ProductClerk and
        /// the current entitlement keep their earlier values.
        /// </summary>
        private static void ReloadClerk(Guid appId)
        {
            try
            {
                Controller.Log("ReloadClerk: GUID " + appId.ToString(), LogCategory.Info, LogPriority.Low);

                AppDBController.Instance.ReloadEntitlement();
                EntitlementFeaturesClerk = new EntitlementClerk(AppDBController.Instance.EntitlementData.EntitlementResponse);

                Guid referringAppId = Guid.Empty;
                // No break in either loop: the last matching entry wins, and one entry can be both
                // current and parent.
                foreach (EntitlementResponseMessage entitlementResponse in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
                {
                    if (entitlementResponse.ApplicationId.Equals(appId))
                    {
                        Controller.Log("ReloadClerk: erm.ApplicationID = " + appId.ToString(), LogCategory.Info, LogPriority.Low);
                        ProductClerk = new EntitlementClerk(entitlementResponse);
                        referringAppId = entitlementResponse.ReferringAppId;
                        Controller.Log("ReloadClerk: erm.ReferringAppId = " + referringAppId, LogCategory.Info, LogPriority.Low);
                        m_CurrentProductEntitlement = entitlementResponse;
                    }

                    if (entitlementResponse.ApplicationId.Equals(ApplicationConstants.P360_ApplicationId))
                    {
                        Controller.Log("ReloadClerk: m_ParentProductEntitlement = erm (AppId = p360AppId)", LogCategory.Info, LogPriority.Low);
                        m_ParentProductEntitlement = entitlementResponse;
                    }
                }

                if (m_ParentProductEntitlement == null)
                {
                    m_ParentProductEntitlement = m_CurrentProductEntitlement;
                    Controller.Log("ReloadClerk: m_ParentProductEntitlement = m_CurrentProductEntitlement", LogCategory.Info, LogPriority.Low);
                }

                if (ProductClerk == null)
                {
                    // Reached only when no reload has ever found appId, since ProductClerk is not
                    // cleared before the loop.
                    Controller.Log(CommonUtil.GetCurrentMethodName() + "ProductClerk is null, recreating the DB", LogCategory.Exception, LogPriority.Low);
                    AppDBController.Instance.RecreateDB();
                }
                // Reset before the loop so the priority entry always comes from the current data
                // or the fallback below.
                PriorityEntitlement = null;
                foreach (EntitlementResponseMessage entitlementResponse in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
                {
                    if (entitlementResponse.ApplicationId.Equals(referringAppId))
                    {
                        Controller.Log("ReloadClerk: erm.ApplicationId.Equals(referringAppId) " + referringAppId, LogCategory.Info, LogPriority.Low);
                        // When another entry's application id equals the current entry's
                        // ReferringAppId, ProductClerk is rebuilt from it, so properties read
                        // through ProductClerk report the referring product while
                        // m_CurrentProductEntitlement stays on appId.
                        ProductClerk = new EntitlementClerk(entitlementResponse);
                    }
                    if (entitlementResponse.KeyPriority == 1)
                    {
                        Controller.Log("ReloadClerk: erm.KeyPriority == 1", LogCategory.Info, LogPriority.Low);
                        PriorityEntitlement = entitlementResponse;
                    }
                }
                if (PriorityEntitlement == null)
                {
                    Controller.Log("ReloadClerk: PriorityEntitlement == null", LogCategory.Info, LogPriority.Low);
                    PriorityEntitlement = m_ParentProductEntitlement;
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }


        }

        /// <summary>
        /// Creates the application's registry key in the 32-bit HKLM view when it is missing and,
        /// only then, records the application folder under the root path. An existing key returns
        /// at once, so AppLocation is written only on first creation.
        /// </summary>
        private void CreateRegistry()
        {
            try
            {
                string regPath = AppProperties.Instance.RegistryPath;
                if (string.IsNullOrEmpty(regPath))
                {
                    Controller.Log(CommonUtil.GetCurrentMethodName() + " RegPath is empty.", LogCategory.Exception, LogPriority.Low);
                    return;
                }
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey existing = rk.OpenSubKey(regPath))
                    {
                        if (existing != null)
                        {
                            return;
                        }
                    }
                    // The key returned by CreateSubKey is closed right away; the root path is
                    // opened for writing separately below.
                    rk?.CreateSubKey(regPath)?.Close();
                    using (RegistryKey rkioloself = rk?.OpenSubKey(ApplicationConstants.AppRegistryRootPath, true))
                    {
                        rkioloself?.SetValue(AppLocation, TalneniaFolderPaths.AppLocation);
                    }
                }
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Adds the lower-cased name to the RegisteredApps multi-string value under the root path
        /// when it is not already there, so names differing only in case count as one. A missing
        /// root key or a value of another type ends in the empty catch with nothing written.
        /// </summary>
        public void RegisterApplication(string applicationName)
        {
            try
            {
                applicationName = applicationName?.ToLower();
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey k = rk.OpenSubKey(ApplicationConstants.AppRegistryRootPath, true))
                    {
                        string[] appList = (string[])k?.GetValue(RegisteredApps, new string[] { });
                        if (!(appList.Contains(applicationName)))
                        {
                            List<string> temp = new List<string>();
                            if (appList != null)
                            {
                                temp.AddRange(appList);
                            }
                            temp.Add(applicationName);
                            k?.SetValue(RegisteredApps, temp.ToArray());
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies registered application names from the old "Software\talnenia" key into the current
        /// list, then deletes the old key tree. result still refers to the disposed key here and
        /// only tells whether the old key existed.
        /// </summary>
        public void ReadLegacyRegisterApplication()
        {
            string softwarePath = @"Software\talnenia";
            RegistryKey result = null;
            try
            {
                using (RegistryKey softwareKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (result = softwareKey.OpenSubKey(softwarePath, true))
                    {
                        if (result != null)
                        {
                            string[] appList =  (string[]) result?.GetValue(RegisteredApps, new string[] { });
                            if (appList != null && appList.Length > 0)
                            {
                                foreach (string app in appList)
                                {
                                    // Each name goes through RegisterApplication, which
                                    // lower-cases it and skips names already present, so repeated
                                    // runs add no copies.
                                    this.RegisterApplication(app);
                                }
                            }
                            
                        }
                    }
                    if (result != null)
                    {
                        // The delete runs after the inner using has closed the handle to the old
                        // key, and happens whether or not the key held any names.
                        softwareKey.DeleteSubKeyTree(softwarePath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the first occurrence of the lower-cased name from RegisteredApps and writes the
        /// list back even when the name was absent. Returns the remaining names; with a missing
        /// root key it returns an empty array and writes nothing, and when reading the value throws
        /// it returns null.
        /// </summary>
        public string[] UnRegisterApplication(string applicationName)
        {
            string[] appList = null;
            try 
            {
                applicationName = applicationName?.ToLower();
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey k = rk.OpenSubKey(ApplicationConstants.AppRegistryRootPath, true))
                    {
                        appList = (string[])k?.GetValue(RegisteredApps, new string[] { });

                        List<string> temp = new List<string>();
                        if (appList != null)
                        {
                            temp.AddRange(appList);
                        }
                        temp.Remove(applicationName);
                        appList = temp.ToArray();
                        k?.SetValue(RegisteredApps, appList);
                    }
                }
            }
            catch
            {
            }
            return appList;
        }

        /// <summary>
        /// Builds a single-product request from the current entitlement, the stored language or
        /// else the UI culture, and the static machine values. With no serial number, legacy
        /// registry values replace the product id and eCommId when present.
        /// m_CurrentProductEntitlement must be set; ApplicationId comes from AppProperties rather
        /// than from the entitlement used for the other fields.
        /// </summary>
        private EntitlementRequest CreateEntitlementRequest()
        {
            string language = Settings.AppData.Language;
            if (string.IsNullOrEmpty(language))
            {
                language = Thread.CurrentThread.CurrentUICulture.Name;
            }

            string serialNumber = m_CurrentProductEntitlement.SerialNumber;
            string email = m_CurrentProductEntitlement.EmailAddress;
            Guid productId = m_CurrentProductEntitlement.ProductId;
            Guid eCommId = m_CurrentProductEntitlement.ECommId;
            // First throws when the current application id is missing from ApplicationIdList.
            var appInfo = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(m_CurrentProductEntitlement.ApplicationId)).First();
            string productVersion = GetProductVersion(appInfo, m_CurrentProductEntitlement.ApplicationId);

            if (String.IsNullOrEmpty(serialNumber))
            {
                string commId;
                string prodId;
                ReadLegacyProductInfo(m_CurrentProductEntitlement.ApplicationId, out commId, out prodId);
                if (!string.IsNullOrEmpty(prodId))
                {
                    // Example: a legacy product id that differs from the entitlement's is sent
                    // instead of it; a non-GUID legacy string makes new Guid throw.
                    if (!(new Guid(prodId).Equals(productId)))
                    {
                        productId = new Guid(prodId);
                    }
                }
                if (!string.IsNullOrEmpty(commId))
                {
                    eCommId = new Guid(commId);
                }
            }

            var entitlementRequest = new EntitlementRequest 
            { 
                MACAddress = m_MACAddress,
                EmailAddress = email,
                SerialNumber = serialNumber,
                ECommId = eCommId,
                ProductId = productId,
                RegistrationToken = RegistrationToken,
                DeviceName = System.Environment.MachineName,
                ProductVersion = productVersion,
                LanguageCode = language,
                IPAddress = m_IPAddress,
                TimeZone = m_TimeZone,
                IsFirstUse = m_IsFirstUse,
                ApplicationId = AppProperties.Instance.ApplicationId
            };

            return entitlementRequest;
        }

        /// <summary>
        /// Builds one product request per cached product response under a single outer request,
        /// choosing serial number, product id and eCommId per product. The current application's
        /// entry takes the current entitlement's serial number, entries left without any serial
        /// number fall back to legacy registry ids, and a serial number equal to the parent
        /// application's is blanked for entries after it. Each entry's application id must exist in
        /// ApplicationIdList, or First throws.
        /// </summary>
        private EntitlementRequest CreateMultipleEntitlementRequest()
        {
            var apps = ApplicationConstants.ApplicationIdList.Values.ToArray();

            var entitlementRequest = new EntitlementRequest();

            string p360SerialNumber = "";
            foreach (EntitlementResponseMessage erm in AppDBController.Instance.EntitlementData.EntitlementResponse.ProductResponse)
            {
                string language = Settings.AppData.Language;
                if (string.IsNullOrEmpty(language))
                {
                    language = Thread.CurrentThread.CurrentUICulture.Name;
                }

                string currentSerialNumber = "";
                string email = erm.EmailAddress;
                Guid productId = erm.ProductId;
                Guid eCommId = erm.ECommId;
                string productVersion = GetProductVersion(apps.Where(a => a.ApplicationId.Equals(erm.ApplicationId)).First(), erm.ApplicationId);

                string commId;
                string prodId;
                ReadLegacyProductInfo(erm.ApplicationId, out commId, out prodId);
                // Only the current application's entry gets a non-empty currentSerialNumber, so
                // the next three adjustments apply to that entry alone.
                if (erm.ApplicationId.Equals(m_CurrentProductEntitlement.ApplicationId))
                {
                    currentSerialNumber = m_CurrentProductEntitlement.SerialNumber;
                }
                // When the stored entry has no serial number but the current entitlement has one,
                // legacy ids replace both the product id and the eCommId.
                if (String.IsNullOrEmpty(erm.SerialNumber) && !string.IsNullOrEmpty(currentSerialNumber))
                {
                    if (!string.IsNullOrEmpty(commId))
                    {
                        eCommId = new Guid(commId);
                    }
                    if (!string.IsNullOrEmpty(prodId))
                    {
                        productId = new Guid(prodId);
                    }
                }

                string serialNumber = erm.SerialNumber;

                // For the current entry the current entitlement's serial number wins over the
                // stored one: stored "A" and current "B" send "B", and an empty stored value also
                // takes "B".
                if (!string.IsNullOrEmpty(currentSerialNumber) && !string.IsNullOrEmpty(serialNumber))
                {
                    if (!(serialNumber.Equals(currentSerialNumber)))
                    {
                        serialNumber = currentSerialNumber;
                    }
                }
                if (!string.IsNullOrEmpty(currentSerialNumber) && string.IsNullOrEmpty(serialNumber))
                {
                    serialNumber = currentSerialNumber;
                }
                // With still no serial number, a legacy product id that differs takes precedence,
                // and the legacy eCommId is used only when the product id was not replaced.
                // Example: legacy X against stored Y sends X with the stored eCommId; legacy equal
                // to Y sends Y with the legacy eCommId if one exists.
                if (string.IsNullOrEmpty(serialNumber))
                {
                    bool productIdChanged = false;
                    if (!string.IsNullOrEmpty(prodId))
                    {
                        //blank SNs, but existing ProductId exists
                        if(!(new Guid(prodId).Equals(productId)))
                        {
                            productId = new Guid(prodId);
                            productIdChanged = true;
                        }
                    }
                    if (!productIdChanged && !string.IsNullOrEmpty(commId))
                    {
                        eCommId = new Guid(commId);
                    }
                }
                // Order-dependent: the parent application's serial number is remembered only when
                // its entry is reached, so only entries after it in ProductResponse have a
                // matching serial number blanked.
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    //get TalneniaCare serial number (new brand)
                    if (erm.ApplicationId == ApplicationConstants.P360_ApplicationId)
                    {
                        p360SerialNumber = serialNumber;
                    }
                    //for other serial number pass blank Ioloself serial number.
                    else if (!string.IsNullOrEmpty(p360SerialNumber) && p360SerialNumber.Equals(serialNumber))
                    {
                        serialNumber = "";
                    }
                }

                // Unlike CreateEntitlementRequest, each product carries its own entry's
                // RegistrationToken and ApplicationId.
                var productRequest = new EntitlementRequest
                {
                    MACAddress = m_MACAddress,
                    EmailAddress = email,
                    SerialNumber = serialNumber,
                    ECommId = eCommId,
                    ProductId = productId,
                    RegistrationToken = erm.RegistrationToken,
                    DeviceName = System.Environment.MachineName,
                    ProductVersion = productVersion,
                    LanguageCode = language,
                    IPAddress = m_IPAddress,
                    TimeZone = m_TimeZone,
                    IsFirstUse = m_IsFirstUse,
                    ApplicationId = erm.ApplicationId
                };

                entitlementRequest.ProductRequest.Add(productRequest);
            }
            return entitlementRequest;
        }

        /// <summary>
        /// Prefers the version read from the installed executable; for the running application an
        /// empty reading falls back to the saved ProductVersion setting. Otherwise, or on any
        /// exception, the version from ApplicationInfo is kept.
        /// </summary>
        private static string GetProductVersion(ApplicationInfo appInfo, Guid applicationId)
        {
            string productVersion = appInfo.Version;
            try
            {
                string productVersionFile = CommonUtil.GetExecutableVersion(appInfo.UninstallRegPath, appInfo.ExecutableName);
                if (string.IsNullOrEmpty(productVersionFile) && applicationId.Equals(AppProperties.Instance.ApplicationId))
                {
                    productVersionFile = Settings.AppData.ProductVersion;
                }
                if (!string.IsNullOrEmpty(productVersionFile))
                {
                    productVersion = productVersionFile;
                }
            }
            catch
            {
            }
            return productVersion;
        }

        /// <summary>
        /// Handler for the manager's log event; every message is logged under the exception
        /// category at medium priority.
        /// </summary>
        private void EntitlementLog(string message)
        {
            Controller.Log(CommonUtil.GetCurrentMethodName() + ":" + message, LogCategory.Exception, LogPriority.Medium);
        }

        /// <summary>
        /// Runs netsh twice with the two reset argument sets from ControllerConstants, socket reset
        /// first, then IP reset; the remaining two arguments go unchanged to
        /// CommonUtil.ExecuteProcess.
        /// </summary>
        private void ExecuteNetSocketFix()
        {
            CommonUtil.ExecuteProcess(ControllerConstants.NetshExe, ControllerConstants.Socket_Reset, true, 5);
            CommonUtil.ExecuteProcess(ControllerConstants.NetshExe, ControllerConstants.Socket_IPReset, true, 5);
        }

        /// <summary>
        /// This and the link helpers below pass a fixed page id to GetUrl and return an empty
        /// string when GetUrl fails.
        /// </summary>
        public static string GetFixNowLink()
        {
            return(GetUrl("e90a0ac3-738f-450b-9adb-e8f327d7ea53"));
        }
        /// <summary>
        /// A non-empty serialNumber argument overrides the one GetUrl would otherwise choose.
        /// </summary>
        public static string GetAddTimeLink(string serialNumber = "")
        {
            return(GetUrl("c7a7303a-3539-4d25-a78e-15171ce7a02d", serialNumber));
        }
        public static string GetHelpLink()
        {
            return(GetUrl("edfce2e9-20bb-4184-8078-d66241ff6f6a"));
        }
        public static string WhyDoesNotEmailWork()
        {
            return (GetUrl("e627586e-b6f2-4595-afb4-9203bfce4a02"));
        }
        public static string ILostMyActivationKey()
        {
            return (GetUrl("dedc76db-324e-4e52-8cc3-0a5ad57752c9"));
        }
        public static string NeedHelpEnteringActivationKey()
        {
            return (GetUrl("eb5fdefd-1db9-4831-a71b-4f8384442c5c"));
        }
        public static string CannotActivateSoftware()
        {
            return (GetUrl("8ee8be9f-7263-405d-b496-2749f02f0e71"));
        }
        public static string NoFirewallInstalled()
        {
            return (GetUrl("130a4d20-81c7-4f22-bb84-d2aa9f2ff4c9"));
        }
        public static string NoAntivirusInstalled()
        {
            return (GetUrl("8e202f18-153f-400b-9249-6b668391b67e"));
        }
        public static string GetEULA()
        {
            return (GetUrl("548e2b8a-4889-416b-95c2-acefc12aef58"));
        }
        public static string GetProductPage()
        {
            return (GetUrl("c64398ff-ae0a-4e67-a996-b2d491394057"));
        }
        /// <summary>
        /// Returns a fixed address without going through GetUrl, so no product or serial number is
        /// attached.
        /// </summary>
        public static string GetPrivacyPolicy()
        {
            return("http://www.vendor.example/company/legal/privacy/");
        }
        public static string GetFeedbackUrl()
        {
            return (GetUrl("bf06aa46-be9b-4ecb-94f1-047d8c0a149f"));
        }

        /// <summary>
        /// Trial states, running or expired, get their own page id; otherwise the same page as
        /// GetAddTimeLink is used.
        /// </summary>
        public static string GetPrivacyGuardianAddTimeUrl()
        {
            if (IsTrialState)
                return GetUrl("58719907-22f4-4edb-9abb-16c62ffb3000");
            else
                return GetUrl("c7a7303a-3539-4d25-a78e-15171ce7a02d");
        }

        /// <summary>
        /// Builds the redirect query from product id, brand id, page id, serial number,
        /// registration token, application version and process bitness. The token is included only
        /// when the product does not require a serial number. The serial number is the argument,
        /// else the current entitlement's own when it refers to itself, else the priority
        /// entitlement's. Any exception, e.g. no loaded entitlement, returns an empty string.
        /// </summary>
        public static string GetUrl(string pageId, string serialNumber = "")
        {
            string url = "";
            string smscanregnid = "";
            try
            {
                if (!CheckForSerialNumber)
                {
                    smscanregnid = RegistrationToken.ToString();
                }

                if (string.IsNullOrEmpty(serialNumber))
                {
                    if (m_CurrentProductEntitlement.ReferringAppId.Equals(m_CurrentProductEntitlement.ApplicationId))
                    {
                        serialNumber = m_CurrentProductEntitlement.SerialNumber;
                    }
                }
                if (string.IsNullOrEmpty(serialNumber))
                {
                    // PriorityEntitlement is set by ReloadClerk; when it is still null this throws
                    // and the catch returns an empty URL.
                    serialNumber = PriorityEntitlement.SerialNumber;
                }
                // Reports the bitness of the running process, not the OS: a 32-bit process on
                // 64-bit Windows sends "32".
                string bits = Environment.Is64BitProcess ? "64" : "32";
                var productId = m_CurrentProductEntitlement.ProductId.ToString();

                var appVersion = ApplicationConstants.ApplicationIdList.Values.ToArray().Where(a => a.ApplicationId.Equals(m_CurrentProductEntitlement.ApplicationId)).First().Version;

                url = string.Format("http://www.vendor.example/redirect/process.aspx?p={0}&b={1}&pg={2}&sn={3}&smscanregnid={4}&appver={5}&bits={6}", productId, BrandId.ToString(), pageId, serialNumber, smscanregnid, appVersion, bits);
            }
            catch
            {

            }
            return url;
        }

        //Only for update
        public static bool IsSerialNumberExist
        {
            // DBSerialNumber is the product's own serial number or else the parent's, so a serial
            // number held only by the parent also counts.
            get { return !string.IsNullOrEmpty(SerialNumber); }
        }

        // work without internet
        public static bool IsTrialProductType
        {
            get
            {
                try
                {
                    // Maps the running application's product id, taken from cached data, through
                    // ApplicationConstants.ProductType; only the value 2 returns true, and an id
                    // missing from the map leaves 0.
                    Guid productId = GetAbsoluteProductId(AppProperties.Instance.ApplicationId);
                    int iType = 0;
                    ApplicationConstants.ProductType.TryGetValue(productId, out iType);
                    return iType == 2;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsTrialExpiredState
        {
            get { return (LicenseState == talnenia.Common.LicenseState.TrialExpired); }
        }

        // work without internet
        public static bool IsTrialState
        {
            get
            {
                // 0 - None,   1 - Full,   2 - Expired,   3 - KeyLess,   4 - Trial,   5 - TrialExpired 
                return ((LicenseState == talnenia.Common.LicenseState.Trial) ||
                        (LicenseState == talnenia.Common.LicenseState.TrialExpired));
            }
        }

        /// <summary>
        /// An expired trial wins first. Then days left decide: negative gives Off, a value between
        /// the red and orange thresholds inclusive gives Orange, below the red threshold gives Red,
        /// and above the orange threshold gives Off.
        /// </summary>
        public static TrialReminderState TrialReminder
        {
            get
            {
                if (IsTrialExpiredState)
                {
                    return TrialReminderState.Expired;
                }

                int iTrialDaysLeft = TrialDaysLeft;
                if (iTrialDaysLeft < 0)
                {
                    return TrialReminderState.Off;
                }

                if ((iTrialDaysLeft <= ControllerConstants.TrialPeriodOrangeDays) && (iTrialDaysLeft >= ControllerConstants.TrialPeriodRedDays))
                {
                    return TrialReminderState.Orange;
                }

                if (iTrialDaysLeft < ControllerConstants.TrialPeriodRedDays)
                {
                    return TrialReminderState.Red;
                }

                return TrialReminderState.Off;
            }
        }

        /// <summary>
        /// Not the days remaining from now: it is the whole days between the saved trial start
        /// ticks and the expiration date, truncated toward zero by the int cast, so 14.5 days gives
        /// 14. Returns -1 with no entitlement, an unparsable date or an unparsable start value.
        /// </summary>
        public static int TrialDaysLeft
        {
            get
            {
                if(string.IsNullOrEmpty(ExpirationDate))
                {
                    return -1; 
                }

                try
                {
                    // Parses the text ExpirationDate produced with DateTime.ToString, both using
                    // the current culture.
                    DateTime additionalDateTime = DateTime.Parse(ExpirationDate);
                    long lStart = 0;
                    if (long.TryParse(Utils.GetSavedTrialStartPeriod(), out lStart))
                    {
                        DateTime dtTrialStartPeriod = new DateTime(lStart);
                        var diff = additionalDateTime - dtTrialStartPeriod;
                        return (int)diff.TotalDays;
                    }
                    return -1;
                }
                catch
                {
                    return -1;
                }
            }
        }

        public static bool IsServiceExpired
        {
            get
            {
                // 0 - None,   1 - Full,    2 - Expired,   3 - KeyLess,   4 - Trial,   5 - TrialExpired 
                return IsFeatureEnabled(EntitlementFeatureType.ShowServiceExpired) &&
                     (LicenseState == talnenia.Common.LicenseState.Expired); 
            }
        }
        public static bool IsKeylessState
        {
            get
            {
                // 0 - None,   1 - Full,    2 - Expired,   3 - KeyLess,    4 - Trial,   5 - TrialExpired 
                return (IsFeatureEnabled(EntitlementFeatureType.ShowServiceExpired) &&
                        (LicenseState == talnenia.Common.LicenseState.Keyless));
            }
        }

        /// <summary>
        /// Reads the EmailActivation feature from the given reply instead of the loaded data;
        /// anything but a parseable true gives false.
        /// </summary>
        private bool IsEmailActivation(EntitlementResponseMessage tempEntitlementResponse)
        {
            try
            {
                var emailActEnt = new EntitlementClerk(tempEntitlementResponse);
                bool retVal = false;
                bool.TryParse(emailActEnt.GetFeatureEntitlement(EntitlementFeatureType.EmailActivation), out retVal);
                return retVal;
            }
            catch (Exception exc)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName(), exc, LogCategory.Exception, LogPriority.Low);
            }

            return false;
        }

        public static bool Repair
        {
            get { return IsRepairAllowed(); }
        }

        public static bool Dashboard
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowDashboard); }
        }

        public static bool Tools
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowTools); }
        }


        public static bool ActiveCare
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowActiveCare); }
        }

        public static bool InternetSecurity
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowInternetSecurity); }
        }

        public static bool LiveBoost
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowLiveBoost); }
        }

        public static bool Reports
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowReport); }
        }

        public static bool IsDriveScrubber
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowDriveScrubber); }
        }

        public static bool IsSearchRecovery
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowSearchRecovery); }
        }

        public static bool IsSystemShield
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowSystemShield); }
        }

        public static bool CheckForSerialNumber
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.CheckForSerialNumber); }
        }

        public static bool RunOnStart
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.RunOnStart); }
        }

        public static bool IsFreeProduct
        {
            get 
            { 
                return IsFeatureEnabled(EntitlementFeatureType.ShowF9Key);
            }
        }

        public static bool IsScanProduct
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsScanProduct); }
        }

        public static bool IsPaidVersionProduct
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.PaidSubscriptionType); }
        }

        public static bool IsRetailProduct
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.BrandUseMySite); }
        }

        public static bool IsUltimate
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsUltimate); }
        }
        
        public static bool IsTudsPostEnabled
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.TUDs_Post_Enabled); }
        }

        public static bool IsToasterEnabled
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.Toaster_Enabled); }
        }

        public static int EntitlementTimeToLive
        {
            // A missing or non-numeric feature gives 0, which Initialize passes to
            // Utils.IsDateWithinRange as is.
            get { return GetFeatureInt(EntitlementFeatureType.EntitlementEntitlementTTL); }
        }

        public static bool IsProductUpdateEnabled
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.Product_Updates_Enabled); }
        }

        public static bool IsTUDsUpdateEnabled
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.TUD_Updates_Enabled); }
        }
        public static bool IsToolBoxClean
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowToolBoxClean); }
        }
        public static bool IsToolBoxSpeedUp
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowToolBoxSpeedUp); }
        }
        public static bool IsToolBoxProtect
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowToolBoxProtect); }
        }
        /// <summary>
        /// This and several properties below return true without consulting the entitlement data.
        /// </summary>
        public static bool IsToolAllInOnePCCleanup
        {
            get { return true; }
        }
        public static bool IsInternetCleanup
        {
            get { return true; }
        }
        public static bool IsWindowsCleanup
        {
            get { return true; }
        }
        public static bool IsDS
        {
            get { return true; }
        }
        public static bool IsSecurityOptimizer
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.SecurityOptimizer); }
        }
        public static bool IsPrivacyShield
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowPrivacyShield); }
        }
        public static bool IsConfigureSystemRestore
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ToolBoxConfigureSystemRestore); }
        }
        public static bool IsSystemRestore
        {
            get { return true; }
        }
        public static bool IsSystemTrubleshooter
        {
            get { return true; }
        }
        public static bool IsStartupOptimizer
        {
            get { return true; }
        }
        public static bool IsMemoryMechanic
        {
            get { return true; }
        }
        public static bool IsProgramAccelerator
        {
            get { return true; }
        }
        public static bool IsDiskDefrag
        {
            get { return true; }
        }
        public static bool IsNetBooster
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.NetBooster); }
        }
        public static bool IsToolBoxRecover
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowToolBoxRecover); }
        }
        public static bool IsAdvanceduninstaller
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AdvancedUninstaller); }
        }
        public static bool IsToolBoxManage
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.AllowToolBoxManage); }
        }
        public static bool IsSuperControlPanel
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.SuperControlPanel); }
        }

        public static bool IsRegistryCleanup
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsRegistryCleanup); }
        }

        public static bool DisplayLanguageSelector
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.DisplayLanguageSelector); }
        }

        public static bool DisplayHints
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.DisplayHints); }
        }

        public static bool InstallOnAnotherComputer
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.InstallOnAnotherComputer); }
        }

        public static LicenseState LicenseState
        {
            // Casts the parsed feature straight to the enum: a missing or non-numeric value gives
            // 0, and numbers outside the enum are kept as raw values.
            get { return (LicenseState)GetFeatureInt(EntitlementFeatureType.LicenseState); }
        }

        public static bool IsPrivacyGuardian
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsPrivacyGuardian); }
        }
        public static bool IsMalwareKiller
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsMalwareKiller); }
        }
        public static bool IsSMFamily
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsSMFamily); }
        }
        public static bool ShowPGRecommendation
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ShowPGRecommendation); }
        }
        public static bool ShowPGFreeRecommendation
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ShowPGFreeRecommendation); }
        }
        public static bool SendBugReport
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.SendBugReport); }
        }
        public static int ToasterDisplaySeconds
        {
            get { return GetFeatureInt(EntitlementFeatureType.ToasterDisplaySeconds); }
        }

        public static bool IsPaidByePass
        {
            // True only when the BP_paid feature parses to exactly 2.
            get { return 2 == GetFeatureInt(EntitlementFeatureType.BP_paid); }
        }
        public static bool ShowBPRecommendation
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ShowPGRecommendation); }
        }
        public static bool ShowBPFreeRecommendation
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ShowPGFreeRecommendation); }
        }
        public static bool ShowMKRecommendation
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ShowPGRecommendation); }
        }
        public static bool ShowMKFreeRecommendation
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.ShowPGFreeRecommendation); }
        }
        public static string GetFeature(EntitlementFeatureType featureType)
        {
            // Every feature read goes through EntitlementFeaturesClerk, built from the top-level
            // reply in ReloadClerk; before that it is null and this throws, which the bool and int
            // helpers turn into false and 0.
            return EntitlementFeaturesClerk.GetFeatureEntitlement(featureType);
        }

        public static int InstallType
        {
            get
            {
                if (m_CurrentProductEntitlement == null)
                    return -1;
                return m_CurrentProductEntitlement.InstallType;
            }
        }

        public static string ExpirationDate
        {
            get
            {
                if (m_CurrentProductEntitlement == null)
                    return string.Empty;
                return m_CurrentProductEntitlement.ExpirationDate.ToString();
            }
        }

        public static string BaseUpdateUrl
        {
            get
            {
                if (m_CurrentProductEntitlement == null)
                    return string.Empty;
                return m_CurrentProductEntitlement.BaseUpdateUrl;
            }
        }

        public static string ProductVersion
        {
            get
            {
                if (m_CurrentProductEntitlement == null)
                    return string.Empty;
                return m_CurrentProductEntitlement.ProductVersion;
            }
        }

        public static string ProductName
        {
            get
            {
                if (m_CurrentProductEntitlement == null)
                    return string.Empty;
                return m_CurrentProductEntitlement.ProductName;
            }
        }

        public static Guid RegistrationToken
        {
            get
            {
                if ((m_CurrentProductEntitlement) == null)
                    return new Guid();
                // Guarded on m_CurrentProductEntitlement but read from ProductClerk, which
                // ReloadClerk may have built from the referring application's entry.
                return ProductClerk.EntitlementResponse.RegistrationToken;
            }
        }

        public static int SDKProfileId
        {
            get
            {
                if (m_CurrentProductEntitlement == null)
                    return -1;
                return (ProductClerk.EntitlementResponse.SDKProfileId);
            }
        }

        public static string DBSerialNumber
        {
            get
            {
                if ((m_CurrentProductEntitlement) == null)
                    return string.Empty;
                // The product's own serial number from ProductClerk's reply, else the parent
                // entitlement's.
                if (!String.IsNullOrEmpty(ProductClerk.EntitlementResponse.SerialNumber))
                    return ProductClerk.EntitlementResponse.SerialNumber;
                else
                    return m_ParentProductEntitlement.SerialNumber;
            }
        }
        public static string SerialNumber
        {
            get
            {
                return DBSerialNumber;
            }
        }

        public static string EmailAddress
        {
            get
            {
                if ((m_CurrentProductEntitlement) == null)
                    return string.Empty;
                return m_CurrentProductEntitlement.EmailAddress;
            }
        }

        //This property need to use product entitlement not feature entitlement
        public static bool IsSNValid
        {
            get
            {
                if ((m_CurrentProductEntitlement) == null)
                    return false;
                // Takes the same source as DBSerialNumber: validity of the product's own serial
                // number when it has one, else the parent's.
                if (!String.IsNullOrEmpty(ProductClerk.EntitlementResponse.SerialNumber))
                    return ProductClerk.EntitlementResponse.IsSNValid;
                else
                    return m_ParentProductEntitlement.IsSNValid;
            }
        }

        public static Guid ProductId
        {
            get
            {
                if ((m_CurrentProductEntitlement) == null)
                    return new Guid();
                return ProductClerk.EntitlementResponse.ProductId;
            }
        }

        private static Guid BrandId
        {
            get
            {
                if ((m_CurrentProductEntitlement) == null)
                    return new Guid();
                // Used by GetUrl; Guid.Empty when no entitlement is loaded.
                return ProductClerk.EntitlementResponse.BrandId;
            }
        }

        public static bool IsTelemetryCrashReportingEnabled
        {
            get { return IsFeatureEnabled(EntitlementFeatureType.IsTelemetryCrashReportingEnabled); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// The default Lazy mode is thread-safe, so CreateInstance runs once even when Instance is
        /// first read from several threads.
        /// </summary>
        static private readonly Lazy<EntitlementController> lazy = new Lazy<EntitlementController>(() => CreateInstance());
        /// <summary>
        /// Held around every server call in this class; lock is reentrant, so UpdateEntitlement can
        /// call GetSerialNumberByMACAddress while holding it.
        /// </summary>
        static private object AppLockObject = new object();

        /// <summary>
        /// Set from cached data in CreateInstance and by CreateEntitlement; every
        /// manager.Initialize call uses it except CreateNewEntitlement, which takes the host
        /// argument.
        /// </summary>
        static private string m_HostUrl = string.Empty;
        /// <summary>
        /// Filled in CreateInstance, possibly extended by IsMACAddressDisabled, and sent in every
        /// request built here.
        /// </summary>
        static string m_MACAddress = string.Empty;
        /// <summary>
        /// Set to empty in CreateInstance and not changed elsewhere in this class, so requests
        /// carry an empty string.
        /// </summary>
        static string m_IPAddress = string.Empty;
        static string m_TimeZone = string.Empty;

        /// <summary>
        /// Set by ReloadClerk to the KeyPriority 1 entry or the parent; GetUrl takes its serial
        /// number as the last fallback.
        /// </summary>
        public static EntitlementResponseMessage PriorityEntitlement = null;
        /// <summary>
        /// Built on a single product entry, normally the current application's or its referring
        /// application's; the identity properties read through it.
        /// </summary>
        static EntitlementClerk ProductClerk = null;
        /// <summary>
        /// Built on the top-level reply; every feature flag reads through it via GetFeature.
        /// </summary>
        static EntitlementClerk EntitlementFeaturesClerk = null;

        /// <summary>
        /// The entry for the running application, set by ReloadClerk and replaced by serial-number
        /// replies; most properties treat null as no entitlement loaded.
        /// </summary>
        static EntitlementResponseMessage m_CurrentProductEntitlement = null;
        /// <summary>
        /// Entry of the fixed parent application, or the current entry when the data has none;
        /// supplies serial number and validity when the product has no serial number of its own.
        /// </summary>
        static EntitlementResponseMessage m_ParentProductEntitlement = null;

        // First-Time Use and Update Profile Flags
        public static bool IsFirstTimeUse = false;
        /// <summary>
        /// Public mirror of m_Initialized; set only by a full Initialize run and never cleared in
        /// this class.
        /// </summary>
        public static bool IsInitialized = false;

        /// <summary>
        /// Registry value names used by UpdateUserDatabase and ReadLegacyProductInfo; changing one
        /// would stop existing values from being found.
        /// </summary>
        static string Ent_SerialNumber = "eak";
        static string Ent_ProductId = "epi";
        static string Ent_ECommId = "eeci";
        static string Ent_Email = "eaeml";
        static string Ent_BrandId = "ebi";
        /// <summary>
        /// Value names written under ApplicationConstants.AppRegistryRootPath by CreateRegistry and
        /// the register methods.
        /// </summary>
        static string AppLocation = "AppLocation";
        static string RegisteredApps = "RegisteredApps";
        /// <summary>
        /// Starts in the app data folder; CreateEntitlement moves it to the application location
        /// folder, and each SaveEntitlementData call uses the current value.
        /// </summary>
        private string DBFileName = Path.Combine(TalneniaFolderPaths.AppDataFolder, ControllerConstants.AppDatabaseName);
        #endregion
    }
}
