/*
 * Sends an HTTP request synchronously and returns the response body as a string, or an empty
 * string on any failure. PostRequest runs SendRequest on a new thread and joins it at once, so the
 * caller blocks until the exchange ends. SendRequest configures the request, hands any body to
 * WriteToURL, and reads the reply through RetrieveFromURL only if that write succeeded. Failures
 * are logged rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;

using talnenia.Common;

namespace talnenia.Controller
{
    #region CommLayer
    public class CommLayer
    {
        #region Public Methods

        /// <summary>
        /// CommLayer
        /// </summary>
        public static string PostRequest(string url, string data, string contentType)
        {   
            string response = "";
            try
            {
                // The thread is joined immediately, so it adds no concurrency; response is set
                // inside the lambda and read only after Join returns.
                Thread webThread = new Thread(() =>
                {
                    response = SendRequest(url, data, contentType);
                });

                webThread.Start();
                webThread.Join();
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName() + " PostRequest Exception: " + url, e, LogCategory.Exception, LogPriority.Low, true);
            }
            return response;
        }
        
        private static string SendRequest(string url, string data, string contentType)
        {
            string response = "";
            HttpWebRequest request = null;
            try
            {
                // ServicePointManager settings are process-wide, so these two lines change the TLS
                // versions and the Expect: 100-continue behaviour for every later request in the
                // process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                request = WebRequest.Create(url) as HttpWebRequest;
                request.ContentType = contentType;
                // Timeout is in milliseconds, so 180000 gives three minutes.
                request.Timeout = 180000;
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version11;
                request.AllowAutoRedirect = true;
                // At most one redirect is followed; a longer redirect chain makes GetResponse
                // throw, which RetrieveFromURL logs and turns into an empty string.
                request.MaximumAutomaticRedirections = 1;

                bool isSuccess = false;
                if (!String.IsNullOrEmpty(data))
                {
                    request.Method = "POST";
                    isSuccess = WriteToURL(request, data);
                }
                else
                {
                    isSuccess = true;
                    request.ContentLength = 0;
                }

                if (isSuccess)
                {
                    response = RetrieveFromURL(request);
                }
            }
            catch (Exception e)
            {
                ExecuteNetSocketFix();
                Controller.Log(CommonUtil.GetCurrentMethodName() + " Web Exception: " + e.ToString(), LogCategory.Exception, LogPriority.Low);
                Controller.Log(CommonUtil.GetCurrentMethodName() + " Web Exception: " + (request != null ? request.RequestUri.AbsoluteUri : url), LogCategory.Exception, LogPriority.Low);
            }
            finally
            {
                if (request != null)
                {
                    // Abort runs on every path, after a successful read as well as after an error;
                    // KeepAlive is false, so the connection is not kept for reuse.
                    request.Abort();
                }
            }
            return response;
        }

        private static bool WriteToURL(WebRequest request, string data)
        {
            Stream stream = null;
            try
            {
                // ContentLength must be set before GetRequestStream is called. With ASCII each
                // character becomes one byte, so "a=1" gives 3 bytes and a ContentLength of 3.
                byte[] dataAsBytes = Encoding.ASCII.GetBytes(data);
                request.ContentLength = dataAsBytes.Length;
                stream = request.GetRequestStream();
                stream.Write(dataAsBytes, 0, dataAsBytes.Length);
                return true;
            }
            catch (Exception e)
            {
                ExecuteNetSocketFix();
                Controller.Log(CommonUtil.GetCurrentMethodName() + " Web Exception: " + e.ToString(), LogCategory.Exception, LogPriority.Low);
                Controller.Log(CommonUtil.GetCurrentMethodName() + " Web Exception: " + request.RequestUri.AbsoluteUri, LogCategory.Exception, LogPriority.Low);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return false;
        }

        private static string RetrieveFromURL(WebRequest request)
        {
            WebResponse response = null;
            StreamReader reader = null;
            string serverResponse = "";
            try
            {
                // GetResponse throws for non-success HTTP status codes, so such a reply is logged
                // as an exception and an empty string is returned instead of its body.
                response = request.GetResponse();
                reader = new StreamReader(response.GetResponseStream());
                serverResponse = reader.ReadToEnd();
            }
            catch (Exception e)
            {
                Controller.Log(CommonUtil.GetCurrentMethodName() + " Web Exception: " + e.ToString(), LogCategory.Exception, LogPriority.Low);
                Controller.Log(CommonUtil.GetCurrentMethodName() + " Web Exception: " + request.RequestUri.AbsoluteUri, LogCategory.Exception, LogPriority.Low);
            }

            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }
            return serverResponse;
        }

        /// <summary>
        /// Runs the NetshExe command twice, first with Socket_Reset and then with Socket_IPReset,
        /// passing true and 5 each time; the catch blocks of SendRequest and WriteToURL call it
        /// before they log.
        /// </summary>
        private static void ExecuteNetSocketFix()
        {
            CommonUtil.ExecuteProcess(ControllerConstants.NetshExe, ControllerConstants.Socket_Reset, true, 5);
            CommonUtil.ExecuteProcess(ControllerConstants.NetshExe, ControllerConstants.Socket_IPReset, true, 5);
        }
        #endregion
    }
    #endregion
}
