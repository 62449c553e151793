using System;

namespace talnenia.Common
{
    /// <summary>
    /// What the back end knows of one application of the family.
    /// </summary>
    public class ApplicationInfo
    {
        public Guid ApplicationId { get; set; }
        public string ProductId { get; set; }
        public string ECommId { get; set; }
        public string Version { get; set; }
        public string ExecutableName { get; set; }

        /// <summary>
        /// The application's key under HKEY_LOCAL_MACHINE.
        /// </summary>
        public string TalneniaRegistryPath { get; set; }

        /// <summary>
        /// The application's key name under ...\CurrentVersion\Uninstall.
        /// </summary>
        public string UninstallRegPath { get; set; }
        public bool IsSDKRequired { get; set; }
    }
}
