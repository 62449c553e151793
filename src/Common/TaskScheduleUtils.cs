using System.IO;

namespace talnenia.Common
{
    /// <summary>
    /// Keeps the updater's scheduled tasks through the system task scheduler's command line.
    /// </summary>
    public static class TaskScheduleUtils
    {
        private static string SchedulerExe = "schtasks";
        private static string MessengerMode = "-messenger";

        private static string UpdaterCommand(string mode)
        {
            string updater = Path.Combine(AppProperties.Instance.ActiveCoreFilesFolder, TalneniaFolderPaths.ActiveSyncExecutableName);
            return "\"\\\"" + updater + "\\\" " + CommonConstants.AppExecutableName + " " + AppProperties.Instance.ExecutableName + " " + mode + "\"";
        }

        /// <summary>
        /// Creates, or replaces, the daily sync task and, when asked, the messenger task. Both run
        /// the updater.
        /// </summary>
        public static void InstallerCreateScheduledTasks(bool withMessenger)
        {
            CreateTask(AppProperties.Instance.ActiveSyncScheduledTaskName, UpdaterCommand(CommonConstants.ActiveSyncMode));
            if (withMessenger)
            {
                CreateTask(AppProperties.Instance.ActiveMessengerScheduledTaskName, UpdaterCommand(MessengerMode));
            }
        }

        private static void CreateTask(string taskName, string command)
        {
            CommonUtil.ExecuteProcess(SchedulerExe, "/Create /F /SC DAILY /TN \"" + taskName + "\" /TR " + command, true, 30);
        }

        /// <summary>
        /// Sets the task to repeat every hours:minutes. A total of zero or less leaves the task as
        /// it is.
        /// </summary>
        public static void UpdateScheduledTask(string taskName, int hours, int minutes)
        {
            int interval = hours * 60 + minutes;
            if (interval <= 0)
                return;
            CommonUtil.ExecuteProcess(SchedulerExe, "/Change /TN \"" + taskName + "\" /RI " + interval, true, 30);
        }

        public static void talneniaDeleteScheduledTask(string taskName)
        {
            CommonUtil.ExecuteProcess(SchedulerExe, "/Delete /F /TN \"" + taskName + "\"", true, 30);
        }
    }
}
