/*
 * Runs a single process-wide controller that starts the product's entitlement and update work and
 * handles all logging. Initialize registers the application and then starts two System.Timers
 * timers. The first, after a delay read from an entitlement feature, hooks the entitlement error
 * event, initializes the entitlement controller and creates or updates scheduled tasks. The second
 * launches the sync executable to check for updates. Each timer's handler stops, disposes and
 * clears it on its first tick, and Dispose clears whichever is still pending. The static Log
 * overloads send messages to ExternalLogger when it is set, and otherwise to Logger with priority
 * filtering and optional bug reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using talnenia.Common.Database;
using talnenia.Controller.EntitlementLib;
using talnenia.EntitlementDefinitions.Entitlements;
using talnenia.Common;

namespace talnenia.Controller
{
    /// <summary>
    /// Only one instance exists, reached through Instance; the private constructor keeps other code
    /// from creating more.
    /// </summary>
    public sealed class Controller : IDisposable
    {
        #region Fileds & Properties
        /// <summary>
        /// When true, Log also writes Low-priority messages outside the Exception category to
        /// Logger; it has no effect once ExternalLogger is set.
        /// </summary>
        public static bool IsDebugLog = false;
        public static bool IsActiveCare = false;
        public static bool IsMacAddress = false;
        public static bool IsBetaVersion = false;
        /// <summary>
        /// Overwritten when the singleton is built, so a value set before Instance is first read is
        /// lost.
        /// </summary>
        public static bool IsHintsSupported = false;
        public static bool IsDashBoardDisplayed = true;
        /// <summary>
        /// Both formats are read from the current culture when the type is initialized and are not
        /// refreshed if the culture changes later.
        /// </summary>
        public static DateTimeFormatInfo BackupDateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
        public static DateTimeFormatInfo DateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat;
        /// <summary>
        /// logger from external class
        /// </summary>
        public static Func<string, int, int, int> ExternalLogger = null;
        /// <summary>
        /// logger from external class
        /// </summary>
        public static Func<string, Exception, int, int, bool, int> ExternalExceptionLogger = null;
        /// <summary>
        /// Set by Initialize and set back to null by its own Elapsed handler or by Dispose; the
        /// handler's null check depends on this.
        /// </summary>
        private Timer onlineScheduleTimer;
        private Timer timerForGetApplication;
        /// <summary>
        /// Static lock used only by StartAnApp, so one launch, and its optional wait, runs at a
        /// time.
        /// </summary>
        private static readonly object syncLock = new object();
        /// <summary>
        /// Lazy's default thread-safe mode builds the Controller once, on the first read of
        /// Instance, and the constructor's culture check runs at that moment.
        /// </summary>
        private static readonly Lazy<Controller> instance = new Lazy<Controller>(() => new Controller());

        public static Controller Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return instance.Value; }
        }

        #region Instance & Constructor

        /// <summary>
        /// Only this class can read it; with both Logger and ExternalLogger unset, both Log
        /// overloads write nothing.
        /// </summary>
        public static ControllerLogging Logger { [MethodImpl(MethodImplOptions.NoInlining)]
            private get; [MethodImpl(MethodImplOptions.NoInlining)]
            set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Controller()
        {
            var embVersion = BrowserHelper.GetEmbVersion();
            // Hints are on only when the installed UI culture is ja-JP and the value from
            // GetEmbVersion is above 9000; ja-jp with 8000 leaves the flag false.
            IsHintsSupported = ((CultureInfo.InstalledUICulture.Name.ToLower().Equals("ja-jp")) && (embVersion > 9000));// for Japnese
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EntitlementControllerOnEntitlementErrorEvent(object sender, EventArgs<Dictionary<string, string>> e)
        {
            // Builds "key:value; " pairs, so {a:1, b:2} gives "a:1; b:2; ", appended to the method
            // name with no separator. At Info/Low it reaches Logger only when IsDebugLog is true.
            var property = "";
            foreach (var propertyName in e.Item.Keys)
            {
                property = property + propertyName + ":" + e.Item[propertyName] + "; ";
            }

            Log(CommonUtil.GetCurrentMethodName() + property, LogCategory.Info, LogPriority.Low);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="applicationName"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(string applicationName, bool getEntitlement = false)
        {
            // An exception at any step, for example from RegisterApplication, is logged and the
            // later steps are skipped, so no timer may be started.
            try
            {
                EntitlementController.Instance.ReadLegacyRegisterApplication();
                EntitlementController.Instance.RegisterApplication(applicationName);

                var entitlementInterValSeconds = EntitlementController.GetFeatureInt(EntitlementFeatureType.OnlineUpdateStartDelaySeconds);
                if (entitlementInterValSeconds <= 0)
                {
                    // A non-positive feature value falls back to 20 seconds, which gives a 20000
                    // ms delay.
                    entitlementInterValSeconds = 20;
                }

                timerForGetApplication = new Timer(entitlementInterValSeconds * 1000);
                timerForGetApplication.Elapsed += (o, v) => GetApplicationEntitlement(o, v, getEntitlement);
                // With AutoReset false the entitlement step runs once.
                timerForGetApplication.AutoReset = false;
                timerForGetApplication.Start();

                // Schedule the online update task to be run
                var intervalSeconds = EntitlementController.GetFeatureInt(EntitlementFeatureType.OnlineUpdateIntervalSeconds);
                if (intervalSeconds <= 0)
                {
                    intervalSeconds = 60;
                }// 60 Seconds

                // AutoReset keeps its default of true, but the handler disposes the timer on the
                // first tick, so the update check also runs once, 60 s after Initialize when the
                // feature value is non-positive.
                onlineScheduleTimer = new Timer(intervalSeconds * 1000);
                onlineScheduleTimer.Elapsed += ACOnlineScheduleTimerOnElapsed;
                onlineScheduleTimer.Start();

                BrowserHelper.FixBrowserVersion();
            }
            catch (Exception exception)
            {
                Log(CommonUtil.GetCurrentMethodName(), exception, LogCategory.Exception,
                    LogPriority.Low, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetApplicationEntitlement(Object sender, ElapsedEventArgs e, bool getEntitlement)
        {
            // System.Timers raises Elapsed on a thread-pool thread, so this runs off the caller's
            // thread.
            try
            {
                if (timerForGetApplication != null)
                {
                    timerForGetApplication.Stop();
                    timerForGetApplication.Elapsed -= (o, v) => GetApplicationEntitlement(o, v, getEntitlement);
                    timerForGetApplication.Dispose();
                    timerForGetApplication = null;
                }

                // Removing the handler before adding it keeps it attached exactly once, even if
                // this method runs again.
                EntitlementController.Instance.EntitlementErrorEvent -= EntitlementControllerOnEntitlementErrorEvent;
                EntitlementController.Instance.EntitlementErrorEvent += EntitlementControllerOnEntitlementErrorEvent;

                EntitlementController.Instance.Initialize(getEntitlement);

                // Runs only after the entitlement controller's Initialize returns; if that call
                // throws, the scheduled tasks are left untouched.
                InstallerCreateScheduledTasks();
            }
            catch (Exception exception)
            {
                Log(CommonUtil.GetCurrentMethodName(), exception, LogCategory.Exception, LogPriority.Low, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InstallerCreateScheduledTasks()
        {
            // Create initial scheduled tasks
            TaskScheduleUtils.InstallerCreateScheduledTasks(EntitlementController.IsToasterEnabled);

            // Update scheduledTask
            var hour = EntitlementController.GetFeatureInt(EntitlementFeatureType.OnlineUpdateHours);
            // The sync task takes the OnlineUpdateHours value. The messenger task is kept only
            // while the toaster is enabled and is deleted otherwise.
            TaskScheduleUtils.UpdateScheduledTask(AppProperties.Instance.ActiveSyncScheduledTaskName, hour, 0);

            if (EntitlementController.IsToasterEnabled)
            {
                var minute = EntitlementController.GetFeatureInt(EntitlementFeatureType.OnlineUpdateMinutes);
                TaskScheduleUtils.UpdateScheduledTask(AppProperties.Instance.ActiveMessengerScheduledTaskName, minute, 0);
            }
            else
            {
                TaskScheduleUtils.talneniaDeleteScheduledTask(AppProperties.Instance.ActiveMessengerScheduledTaskName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ACOnlineScheduleTimerOnElapsed(Object sender, ElapsedEventArgs e)
        {
            // Elapsed can still be raised after Stop or Dispose has cleared the field; returning
            // here keeps the update check from launching a second time.
            if (onlineScheduleTimer == null)
            {
                return;
            }

            try
            {
                onlineScheduleTimer.Stop();
                onlineScheduleTimer.Elapsed -= ACOnlineScheduleTimerOnElapsed;
                onlineScheduleTimer.Dispose();
                onlineScheduleTimer = null;

                // Passes the check-for-update argument and the active-sync mode constant, joined
                // by one space.
                Instance.StartSmartInstaller(TaskSchedulerConstants.AppCheckForUpdate + " " + CommonConstants.ActiveSyncMode);
            }
            catch (Exception exception)
            {
                Log(CommonUtil.GetCurrentMethodName(), exception, LogCategory.Exception, LogPriority.Low, true);
            }
        }

        #endregion
        #endregion
        #region Public Methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(string message, LogCategory category, LogPriority priority, bool createBugReport = true)
        {
            // ExternalLogger gets every message with no filtering and its return value is ignored;
            // Logger and bug reports are then bypassed.
            if (ExternalLogger != null)
            {
                ExternalLogger.Invoke(message, (int)category, (int)priority);
            }
            else
            {
                if (Logger != null)
                {
                    // A message is written only if it is High priority, debug logging is on, or
                    // its category is Exception. For example, an Info/Low message is dropped
                    // unless IsDebugLog is true. Null or empty messages are skipped.
                    if ((priority == LogPriority.High) || (IsDebugLog == true) || (category == LogCategory.Exception))
                    {
                        if (!String.IsNullOrEmpty(message))
                        {
                            Controller.Logger.Log(message, category, priority);

                            if (priority == LogPriority.High && createBugReport)
                            {
                                // A High priority message also files a bug report naming
                                // ActiveCareData.json.
                                ProductBugReport.CreateBugReport(new Exception(message), message, "ActiveCareData.json", true);
                            }
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Log(string message, Exception ex, LogCategory category, LogPriority priority, bool isSilent = true)
        {
            // Every error inside, including any from the logger or from bug reporting, is caught
            // here, so this overload does not throw to its caller.
            try
            {
                if (ExternalLogger != null)
                {
                    ExternalLogger.Invoke(message, (int)category, (int)priority);
                    ExternalLogger.Invoke(ex.Message, (int)category, (int)priority);
                    ExternalLogger.Invoke(ex.StackTrace, (int)category, (int)priority);
                }
                else
                {
                    if (Logger != null)
                    {
                        if (ex == null)
                        {
                            // Replacing a null exception keeps the Message and StackTrace reads
                            // below from failing.
                            ex = new Exception("null exception");
                        }

                        // An exception whose message contains this text is not logged at all.
                        if (ex.Message.Contains("konami")) return;
                        // These entries file no bug report; the one report is filed below.
                        Log(message, category, priority, false);
                        Log(ex.Message, category, priority, false);
                        // StackTrace is null for an exception that was never thrown, and the inner
                        // Log skips null messages. The inner filter still applies, so at Low
                        // priority outside the Exception category nothing is written unless
                        // IsDebugLog is true.
                        Log(ex.StackTrace, category, priority, false);

                        // isSilent reaches the bug report only on this High-priority path.
                        if (priority == LogPriority.High)
                        {
                            var stackTrace = ex.StackTrace != null ? new StackTrace(ex, true) : new StackTrace(1, true);

                            // The report names the declaring type of the throwing frame (the
                            // caller's, when the exception was never thrown), or the method
                            // signature when that type is null.
                            if (stackTrace.GetFrame(0).GetMethod().ReflectedType != null)
                            {
                                ProductBugReport.CreateBugReport(ex, message, stackTrace.GetFrame(0).GetMethod().ReflectedType.FullName, isSilent);
                            }
                            else
                            {
                                ProductBugReport.CreateBugReport(ex, message, stackTrace.GetFrame(0).GetMethod().ToString(), isSilent);
                            }
                        }
                    }
                }
            }
            catch
            {
                // do nothing
            }
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSmartInstaller(string param)
        {
            var executable = Path.Combine(AppProperties.Instance.ActiveCoreFilesFolder, TalneniaFolderPaths.ActiveSyncExecutableName);
            // The path is ActiveCoreFilesFolder joined with the sync executable name. The
            // arguments are the app-executable constant, this application's executable name and
            // the caller's param, separated by spaces.
            var param2 = CommonConstants.AppExecutableName + " " + AppProperties.Instance.ExecutableName + " " + param;
            CommonUtil.ExecuteProcess(executable, param2, false, 5);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartAnApp(string executable, string param, bool waitToFinish = false)
        {
            // The shared lock serializes launches; with waitToFinish the call returns when the
            // process exits, otherwise as soon as it starts.
            lock (syncLock)
            {
                try
                {
                    var startInfo = new ProcessStartInfo(executable, param);
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    // The runas verb asks Windows to start the process elevated. Process.Start can
                    // return null, which is why the wait uses a null-conditional call.
                    startInfo.Verb = "runas";
                    using (var process = Process.Start(startInfo))
                    {
                        if (waitToFinish)
                            process?.WaitForExit();
                    }
                }
                catch (Exception exception)
                {
                    // Failures, such as a declined elevation or a missing file, are logged with
                    // the executable and its arguments and are not rethrown; the lock is released
                    // either way.
                    Log(CommonUtil.GetCurrentMethodName() + ":" + executable +  " with param " + param, exception, LogCategory.Exception, LogPriority.Low, true);
                }
            }
        }

        #endregion

        #region IDisposable members
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Dispose timers
            try
            {
                // Each timer is cleaned up in its own try, so a failure with one does not leave
                // the other running.
                if (onlineScheduleTimer != null)
                {
                    onlineScheduleTimer.Stop();
                    onlineScheduleTimer.Dispose();
                    onlineScheduleTimer = null;
                }
            }
            catch
            {
                // do nothing
            }

            try
            {
                if (timerForGetApplication != null)
                {
                    timerForGetApplication.Stop();
                    timerForGetApplication.Dispose();
                    timerForGetApplication = null;
                }
            }
            catch
            {
                // do nothing
            }
        }
        #endregion
   }
}
