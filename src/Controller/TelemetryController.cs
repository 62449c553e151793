/*
 * Wraps the shared HockeyClient.Current for crash reports, feedback and update checks. The
 * constructor takes user, product and serial data from EntitlementController when its Instance
 * exists, and configures the client with that contact info and a crash description. The methods
 * then use that configuration and the fields the constructor set, so an instance must be
 * constructed before any of them is called.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.HockeyApp;

namespace talnenia.Controller
{
    public class TelemetryController
    {
        #region Member Variables
        private const string HOCKEY_APP_ID = "YOUR_HOCKEYAPP_APP_ID";
        bool m_CrashSendingEnabled = false;
        /// <summary>
        /// Builds two lines, such as "Product Name: P\nSerial Number: 42", and the constructor's
        /// loader attaches this same text to every exception report.
        /// </summary>
        private string GetCrashDescription(string ProductName, string SN)
        {
            return "Product Name: " + ProductName + "\nSerial Number: " + SN;
        }

        #endregion // Member Variables

        #region constructor
        string m_user = string.Empty;
        string m_email = string.Empty;
        string m_crashDescription = string.Empty;
        string m_productName = "Phoenix 360";
        string m_productSN = string.Empty;
        public TelemetryController()
        {
            // Without an entitlement instance the fields keep their defaults: crash sending stays
            // off, contact info is empty and the product name stays "Phoenix 360".
            if (EntitlementController.Instance != null)
            {
                m_user = EntitlementController.EmailAddress;
                m_email = EntitlementController.EmailAddress;
                m_productName = EntitlementController.ProductName;
                m_productSN = EntitlementController.SerialNumber;
                m_crashDescription = GetCrashDescription(m_productName, m_productSN);
                m_CrashSendingEnabled = EntitlementController.IsTelemetryCrashReportingEnabled;
            }

            HockeyClient.Current.Configure(HOCKEY_APP_ID)
                .SetContactInfo(m_user, m_email)
                .SetExceptionDescriptionLoader((Exception ex) => { return m_crashDescription; });

            // Exceptions inside the SDK only pause a debugging session; with no debugger attached,
            // this handler does nothing with them.
            HockeyClient.Current.OnHockeySDKInternalException += delegate(object sender, InternalUnhandledExceptionEventArgs args)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            };
        }
        #endregion

        #region methods
        /// <summary>
        /// Because this is async void, callers cannot await it or catch its exceptions; nothing is
        /// sent unless entitlement data turned crash reporting on.
        /// </summary>
        public async void SendCrashReport()
        {
            if(m_CrashSendingEnabled)
            {
                await HockeyClient.Current.SendCrashesAsync(false);
            }
        }

        public async void SendFeedback(string Message, string email = "")
        {
            IFeedbackThread thread = HockeyClient.Current.CreateFeedbackThread();
            if (String.IsNullOrEmpty(email))
            {
                // A null or empty address falls back to the entitlement email, which itself stays
                // empty when no entitlement instance existed.
                email = m_email;
            }
            await thread.PostFeedbackMessageAsync(Message, email, m_productName + " Feedback");
        }

        public async Task<bool> CheckForUpdates(bool ShowUI = true)
        {
            return await HockeyClient.Current.CheckForUpdatesAsync(ShowUI, delegate { return true; });
        }
        #endregion
    }
}
