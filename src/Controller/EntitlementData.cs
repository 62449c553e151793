/*
 * Plain data holders for a web request, about details and entitlement data, plus
 * ControllerLogging, the sink that Controller.Log writes to.
 */
using talnenia.EntitlementDefinitions.Entitlements;
using talnenia.Common;

namespace talnenia.Controller
{
    public class WebRequestParam
    {
        public string Url { get; set; }
        public string Data { get; set; }
        public string ContentType { get; set; }
    }

    public class AboutInfo
    {
        public string SerialNumber { get; set; }
        public string ExpiryDateTicks { get; set; }
        public string ExpiryDate { get; set; }
        public string TimeRemaining { get; set; }
        public string ServiceStatus { get; set; }
        public bool IsOngoing { get; set; }
    }

    public class ControllerLogging
    {
        /// <summary>
        /// Ignores category and priority and writes only the message to a fixed ActiveBridge.log
        /// file through CommonUtil.Log.
        /// </summary>
        public void Log(string message, LogCategory category, LogPriority priority)
        {
            CommonUtil.Log(message, "", "ActiveBridge.log");
        }
    }

    public class EntitlementData
    {
        public EntitlementResponseMessage EntitlementResponse { get; set; }

        public string ProductUpdateDate { get; set; }
        public byte[] SDKProfile { get; set; }
        public string HostUrl { get; set; }
    }
}
