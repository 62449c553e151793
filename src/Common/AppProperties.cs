using System;

namespace talnenia.Common
{
    /// <summary>
    /// The running application as the back end sees it. The folders can be read before
    /// SetApplicationInfo; the rest comes from the ApplicationInfo it selects.
    /// </summary>
    public sealed class AppProperties
    {
        private static readonly Lazy<AppProperties> lazy = new Lazy<AppProperties>(() => new AppProperties());

        public static AppProperties Instance
        {
            get { return lazy.Value; }
        }

        private AppProperties()
        {
        }

        public string AppDataFolder
        {
            get { return TalneniaFolderPaths.AppDataFolder; }
        }

        /// <summary>
        /// Where the updater and the shipped AppDB lie: the application folder.
        /// </summary>
        public string ActiveCoreFilesFolder
        {
            get { return TalneniaFolderPaths.AppLocation; }
        }

        public Guid ApplicationId { get; private set; }
        public string ExecutableName { get; private set; }
        public string RegistryPath { get; private set; }
        public string UninstallRegPath { get; private set; }
        public string Version { get; private set; }
        public bool IsSDKRequired { get; private set; }

        public string ActiveSyncScheduledTaskName
        {
            get { return "talneniaActiveSync"; }
        }

        public string ActiveMessengerScheduledTaskName
        {
            get { return "talneniaActiveMessenger"; }
        }

        /// <summary>
        /// Takes the values of the application with that executable name. An unknown name leaves
        /// them as they were.
        /// </summary>
        public void SetApplicationInfo(string executableName)
        {
            ApplicationInfo appInfo;
            if (executableName != null && ApplicationConstants.ApplicationIdList.TryGetValue(executableName, out appInfo))
            {
                ApplicationId = appInfo.ApplicationId;
                ExecutableName = appInfo.ExecutableName;
                RegistryPath = appInfo.TalneniaRegistryPath;
                UninstallRegPath = appInfo.UninstallRegPath;
                Version = appInfo.Version;
                IsSDKRequired = appInfo.IsSDKRequired;
            }
        }
    }
}
