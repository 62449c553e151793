/*
 * Runs one process-wide controller that, once Initialize is called with an application name,
 * registers the app with EntitlementController and arms two timers. The first timer later
 * initialises entitlements and brings the scheduled tasks in line with the entitlement features.
 * The second timer launches the updater executable with a check-for-update argument. Each timer
 * stops and disposes itself on its first tick, and Dispose releases whichever is left. The static
 * flags and the Log overloads are shared by all callers. Logging goes to an external delegate when
 * one is set, else to the ControllerLogging sink, and High priority entries there also post bug
 * reports through ProductBugReport.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security;

using Microsoft.Win32;

using System.Diagnostics;
using System.ServiceProcess;
using System.Management;



using System.Globalization;

using System.Reflection;

using talnenia.Common;
using talnenia.Controller;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Entitlements;

using talnenia.Controller.EntitlementLib;
using System.Timers;

using Newtonsoft.Json;

namespace talnenia.Controller
{
    public sealed class Controller : IDisposable
    {
        #region Singleton code

        /// <summary>
        /// Runs once, on the first read of Instance, so the static IsHintsSupported keeps its false
        /// default until then. Hints need both an en-US installed UI culture, compared in lower
        /// case, and an embedded browser version above 9000: a version of 9001 gives true and 9000
        /// gives false.
        /// </summary>
        private Controller()
        {
            int emb = BrowserHelper.GetEmbVersion();

            IsHintsSupported = CultureInfo.InstalledUICulture.Name.ToLower().Equals("en-us") && emb > 9000;
        }

        /// <summary>
        /// A Lazy built from only a factory is thread-safe by default, so concurrent first reads
        /// still run the constructor once.
        /// </summary>
        private static readonly Lazy<Controller> lazy = new Lazy<Controller>(() => new Controller());
        public static Controller Instance
        {
            get { return lazy.Value; }
        }

        #endregion

        #region Public definations

        /// <summary>
        /// Read by the Log filter: when true, entries below High priority are written in every
        /// category.
        /// </summary>
        public static bool IsDebugLog = false;
        public static bool IsActiveCare = false;
        public static bool IsMacAddress = false;

        public static bool IsBetaVersion = false;

        public static bool IsHintsSupported = false;

        public static bool IsDashBoardDisplayed = true;

        /// <summary>
        /// Both are captured from the current culture when the type is initialised, and a later
        /// culture change does not update them.
        /// </summary>
        public static DateTimeFormatInfo BackupDateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
        public static DateTimeFormatInfo DateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;

        #endregion

        #region Private vars

        /// <summary>
        /// Shared by every call to StartAnApp, so only one launch runs at a time.
        /// </summary>
        private static object AppLockObject = new object();
        private static ControllerLogging logger;

        #endregion

        #region Properties

        public static ControllerLogging Logger
        {
            private get { return logger; }
            set { logger = value; }
        }

        /// <summary>
        /// Receives the message with category and priority cast to int, and its return value is
        /// ignored.
        /// </summary>
        public static Func<string, int, int, int> ExternalLogger = null;
        public static Func<string, Exception, int, int, bool, int> ExternalExceptionLogger = null;

        #endregion

        #region Properties

        /// <summary>
        /// Created in Initialize and set back to null by their own Elapsed handlers or by Dispose.
        /// </summary>
        private Timer m_UpdaterTimer;
        private Timer m_EntitlementTimer;

        #endregion

        /// <summary>
        /// Joins every key and value into one string after the method name and logs it as Info at
        /// Low priority. The Log filter drops that unless debug logging is on or an external
        /// delegate is set.
        /// </summary>
        private void EntitlementErrorResponse(object o, EntitlementLib.EventArgs<Dictionary<string, string>> errors)
        {
            string responseErrors = "";
            foreach (var k in errors.Item.Keys)
            {
                responseErrors += k + ": " + errors.Item[k] + "\n\r";
            }

            Log(CommonUtil.GetCurrentMethodName() + responseErrors, LogCategory.Info, LogPriority.Low);
        }

        /// <summary>
        /// Registers the app, then arms the two timers with intervals in seconds read from
        /// entitlement features. Any exception skips the remaining steps and is logged at Low
        /// priority, so a timer or the browser fix may never be set up.
        /// </summary>
        public void Initialize(string applicationName, bool getEntitlement = false)
        {
            try
            {
                EntitlementController.Instance.ReadLegacyRegisterApplication();
                EntitlementController.Instance.RegisterApplication(applicationName);

                int timerValue = EntitlementController.GetFeatureInt(EntitlementFeatureType.EntitlementIntervalSeconds);
                // A value of zero or less falls back to 20 seconds, so 0 becomes a 20000 ms
                // interval.
                if (timerValue <= 0)
                    timerValue = 20; //20 seconds
                m_EntitlementTimer = new Timer(timerValue * 1000);
                // The lambda captures getEntitlement so the tick can pass it on to
                // EntitlementController.
                m_EntitlementTimer.Elapsed += new ElapsedEventHandler((sender, e) => EntitlementTimer_Elapsed(sender, e, getEntitlement));
                m_EntitlementTimer.AutoReset = false;
                m_EntitlementTimer.Start();
                
                timerValue = EntitlementController.GetFeatureInt(EntitlementFeatureType.EntToAppUpdtSecs);
                // Same fallback rule at 60 seconds: 0 gives a 60000 ms interval.
                if (timerValue <= 0)
                    timerValue = 60; //60 seconds
                m_UpdaterTimer = new Timer(timerValue * 1000);
                m_UpdaterTimer.Elapsed += new ElapsedEventHandler(UpdaterTimer_Elapsed);
                // AutoReset stays at its default, but UpdaterTimer_Elapsed stops and disposes the
                // timer on its first tick.
                m_UpdaterTimer.Start();
                BrowserHelper.FixBrowserVersion();
            }
            catch (Exception e)
            {
                Log(CommonUtil.GetCurrentMethodName(), e, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The timer is dropped before the work so it cannot tick
        /// again. All exceptions are logged, never thrown.
        /// </summary>
        private void EntitlementTimer_Elapsed(object sender, ElapsedEventArgs e, bool getEntitlement)
        {
            try
            {
                if (m_EntitlementTimer != null)
                {
                    m_EntitlementTimer.Stop();
                    m_EntitlementTimer.Elapsed -= new ElapsedEventHandler((sender1, e1) => EntitlementTimer_Elapsed(sender1, e1, getEntitlement));
                    m_EntitlementTimer.Dispose();
                    m_EntitlementTimer = null;
                }

                // Removing the handler before adding it keeps EntitlementErrorResponse subscribed
                // at most once, even if this runs again.
                EntitlementController.Instance.EntitlementErrorEvent -= new EventHandler<talnenia.Controller.EntitlementLib.EventArgs<System.Collections.Generic.Dictionary<string, string>>>(EntitlementErrorResponse);
                EntitlementController.Instance.EntitlementErrorEvent += new EventHandler<talnenia.Controller.EntitlementLib.EventArgs<System.Collections.Generic.Dictionary<string, string>>>(EntitlementErrorResponse);

                // The handler is subscribed first so error events raised during Initialize reach
                // it. The scheduled tasks are checked only after the entitlements are initialised.
                EntitlementController.Instance.Initialize(getEntitlement);
                VerifyScheduledTasks();
            }
            catch (Exception ex)
            {
                Log(CommonUtil.GetCurrentMethodName(), ex, LogCategory.Exception, LogPriority.Low);
            }
        }

        /// <summary>
        /// Creates the installer's scheduled tasks, then sets the sync task's frequency from
        /// AccountMaintenanceFrequency. The messenger task is updated from
        /// MessengerRefreshCheckInterval while the toaster is enabled and deleted otherwise.
        /// </summary>
        private void VerifyScheduledTasks()
        {
            TaskScheduleUtils.InstallerCreateScheduledTasks(EntitlementController.IsToasterEnabled);

            int syncFrequency = EntitlementController.GetFeatureInt(EntitlementFeatureType.AccountMaintenanceFrequency);
            TaskScheduleUtils.UpdateScheduledTask(AppProperties.Instance.ActiveSyncScheduledTaskName, syncFrequency, 0);
            if (EntitlementController.IsToasterEnabled)
            {
                int toasterFrequency = EntitlementController.GetFeatureInt(EntitlementFeatureType.MessengerRefreshCheckInterval);
                TaskScheduleUtils.UpdateScheduledTask(AppProperties.Instance.ActiveMessengerScheduledTaskName, toasterFrequency, 0);
            }
            else
            {
                TaskScheduleUtils.talneniaDeleteScheduledTask(AppProperties.Instance.ActiveMessengerScheduledTaskName);
            }
        }

        private void UpdaterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Dispose or an earlier tick nulls the field, so a late tick does nothing.
            if (m_UpdaterTimer == null)
                return;

            try
            {
                m_UpdaterTimer.Stop();
                m_UpdaterTimer.Elapsed -= new ElapsedEventHandler(UpdaterTimer_Elapsed);
                m_UpdaterTimer.Dispose();
                m_UpdaterTimer = null;

                // The check-for-update constant and the sync mode, separated by a space;
                // StartSmartInstaller then prepends the app identity.
                string param = TaskSchedulerConstants.AppCheckForUpdate + " " + CommonConstants.ActiveSyncMode;
                Instance.StartSmartInstaller(param);
            }
            catch (Exception ex)
            {
                Log(CommonUtil.GetCurrentMethodName(), ex, LogCategory.Exception, LogPriority.Low);
            }
        }

        #region Debugging / Logging ...

        /// <summary>
        /// With a delegate set, every message goes there unfiltered. Otherwise a message is written
        /// only for High priority, debug logging or the Exception category, and empty messages are
        /// dropped. High priority also posts a bug report built from the message, unless
        /// createBugReport is false.
        /// </summary>
        public static void Log(string message, LogCategory category, LogPriority priority, bool createBugReport = true)
        {
            if (ExternalLogger != null)
            {
                ExternalLogger(message, (int)category, (int)priority);
                return;
            }

            // With no delegate and no Logger, nothing is written and no bug report is posted.
            if (Logger == null)
                return;

            // With IsDebugLog false, Info at Low is dropped, Exception at Low is written, and any
            // category at High is written.
            if (priority == LogPriority.High || IsDebugLog || category == LogCategory.Exception)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    Logger.Log(message, category, priority);
                    if (priority == LogPriority.High && createBugReport)
                    {
                        // A new exception that was never thrown has no stack trace, so the report
                        // carries no call stack and uses the fixed AppDebugLog class label.
                        ProductBugReport.CreateBugReport(new Exception(message), message, "AppDebugLog", true);
                    }
                }
            }
        }

        /// <summary>
        /// Logs the message, the exception text and the stack trace as three entries, and posts one
        /// bug report for High priority. Never throws.
        /// </summary>
        public static void Log(string message, Exception ex, LogCategory category, LogPriority priority, bool isSilent = true)
        {
            try
            {
                // The delegate gets the three entries directly, and no RPC check or bug report
                // applies on this path.
                if (ExternalLogger != null)
                {
                    ExternalLogger(message, (int)category, (int)priority);
                    ExternalLogger(ex.Message, (int)category, (int)priority);
                    ExternalLogger(ex.StackTrace, (int)category, (int)priority);
                    return;
                }

                if (Logger == null)
                    return;

                // From here on a null exception is replaced with a placeholder, so the message and
                // stack reads below have an object.
                if (ex == null)
                    ex = new Exception("Exception is null");

                // Exceptions whose message contains RPC_E_DISCONNECTED are dropped entirely,
                // including the caller's message and any bug report.
                if (ex.Message.Contains("RPC_E_DISCONNECTED"))
                    return;

                // Each entry passes the same filter, so a Low priority Info call writes nothing
                // unless debug logging is on. The one bug report is posted below.
                Log(message, category, priority, false);
                Log(ex.Message, category, priority, false);
                Log(ex.StackTrace, category, priority, false);

                // The report is classed by the type declaring the top stack frame, or the caller's
                // frame when the exception was never thrown. If that type is null, the method's
                // text is used instead.
                if (priority == LogPriority.High)
                {
                    var st = ex.StackTrace != null ? new StackTrace(ex, true) : new StackTrace(1, true);
                    if (st.GetFrame(0).GetMethod().ReflectedType != null)
                        ProductBugReport.CreateBugReport(ex, message, st.GetFrame(0).GetMethod().ReflectedType.FullName, isSilent);
                    else
                        ProductBugReport.CreateBugReport(ex, message, st.GetFrame(0).GetMethod().ToString(), isSilent);
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// The updater runs from the core files folder. Its arguments are the app-executable
        /// constant, this app's executable name and then param, so param X becomes
        /// "AppExecutableName ExecutableName X" with the constants' values.
        /// </summary>
        public void StartSmartInstaller(string param)
        {
            string talneniaCorePath = Path.Combine(AppProperties.Instance.ActiveCoreFilesFolder, TalneniaFolderPaths.ActiveSyncExecutableName);
            string combinedParam = CommonConstants.AppExecutableName + " " + AppProperties.Instance.ExecutableName + " " + param;
            CommonUtil.ExecuteProcess(talneniaCorePath, combinedParam, false, 5);
        }

        /// <summary>
        /// The lock serialises launches. The runas verb asks for elevation, and a failed or
        /// declined start is logged, not thrown. With waitToFinish it returns when the app exits.
        /// </summary>
        public void StartAnApp(string executable, string param, bool waitToFinish = false)
        {
            lock (AppLockObject)
            {
                try
                {
                    // Process.Start can return null when no new process is started, hence the
                    // null-conditional wait. The using releases only the Process object, not the
                    // launched app.
                    var psi = new ProcessStartInfo(executable, param) { WindowStyle = ProcessWindowStyle.Normal, Verb = @"runas" };
                    using (Process process = Process.Start(psi))
                    {
                        if (waitToFinish)
                            process?.WaitForExit();
                    }
                }
                catch (Exception ex)
                {
                    Log(CommonUtil.GetCurrentMethodName() + ": " + executable + ", " + param, ex, LogCategory.Exception, LogPriority.Low);
                }
            }
        }

        #region IDisposable members


        /// <summary>
        /// Each timer is released in its own try, so a failure on the first does not skip the
        /// second. Nulling the fields makes a late updater tick return early.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (m_UpdaterTimer != null)
                {
                    m_UpdaterTimer.Stop();
                    m_UpdaterTimer.Dispose();
                    m_UpdaterTimer = null;
                }
            }
            catch
            {
            }

            try
            {
                if (m_EntitlementTimer != null)
                {
                    m_EntitlementTimer.Stop();
                    m_EntitlementTimer.Dispose();
                    m_EntitlementTimer = null;
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
