/*
 * Reads each text by name through one shared ResourceManager, in the current UI culture. When a
 * culture has no entry, the lookup falls back to the neutral resources, and a name missing
 * everywhere gives null.
 */
using System.Globalization;
using System.Resources;

namespace talnenia.Resources.Resources
{
    /// <summary>
    /// The texts of Resources.resx, for the current UI culture.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// The base name must match the embedded resource's full name; otherwise every lookup
        /// throws MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("talnenia.Resources.Resources.Resources", typeof(Resources).Assembly);

        private static string Get(string name)
        {
            // CurrentUICulture is read on each call, so a culture change applies from the next
            // property read.
            return resourceManager.GetString(name, CultureInfo.CurrentUICulture);
        }

        public static string DontShowToolAgain { get { return Get("DontShowToolAgain"); } }
        public static string Expired { get { return Get("Expired"); } }
        public static string FreeProduct { get { return Get("FreeProduct"); } }
        public static string Ongoing { get { return Get("Ongoing"); } }
        public static string Product_License_Error { get { return Get("Product_License_Error"); } }
        public static string Product_TrialVersion { get { return Get("Product_TrialVersion"); } }
    }
}
