// STAND-IN: a plain replacement for the crash-report SDK Microsoft.HockeyApp, which no package
// registry serves and whose service can't be reached. It holds only the members TelemetryController
// calls: it keeps the configuration, appends each feedback message to hockeyapp-feedback.txt in the
// working folder, has no stored crash to send and never offers an update.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.HockeyApp
{
    public class InternalUnhandledExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public interface IFeedbackThread
    {
        Task PostFeedbackMessageAsync(string message, string email, string subject);
    }

    public class HockeyClient
    {
        public static HockeyClient Current { get; } = new HockeyClient();

        public static string FeedbackFileName = "hockeyapp-feedback.txt";

        public string AppId { get; private set; }
        public string UserName { get; private set; }
        public string ContactEmail { get; private set; }
        public Func<Exception, string> DescriptionLoader { get; private set; }

        public event EventHandler<InternalUnhandledExceptionEventArgs> OnHockeySDKInternalException;

        public HockeyClient Configure(string appId)
        {
            AppId = appId;
            return this;
        }

        public HockeyClient SetContactInfo(string user, string email)
        {
            UserName = user;
            ContactEmail = email;
            return this;
        }

        public HockeyClient SetExceptionDescriptionLoader(Func<Exception, string> loader)
        {
            DescriptionLoader = loader;
            return this;
        }

        /// <summary>
        /// Crashes are not stored by this stand-in, so there is never one to send.
        /// </summary>
        public Task<bool> SendCrashesAsync(bool sendWithoutAsking)
        {
            return Task.FromResult(false);
        }

        public IFeedbackThread CreateFeedbackThread()
        {
            return new FeedbackThread();
        }

        /// <summary>
        /// No update is ever offered.
        /// </summary>
        public Task<bool> CheckForUpdatesAsync(bool showUI, Func<bool> updateFilter)
        {
            return Task.FromResult(false);
        }

        private class FeedbackThread : IFeedbackThread
        {
            public Task PostFeedbackMessageAsync(string message, string email, string subject)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Environment.CurrentDirectory, FeedbackFileName),
                        "Subject: " + subject + "\nFrom: " + email + "\n" + message + "\n\n");
                }
                catch (Exception e)
                {
                    Current.OnHockeySDKInternalException?.Invoke(Current, new InternalUnhandledExceptionEventArgs { Exception = e });
                }
                return Task.FromResult(0);
            }
        }
    }
}
