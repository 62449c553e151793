/*
 * Sends an HTTP request to a URL and returns the server's response body as a string, or an empty
 * string on any failure. PostRequest runs PostRequestHttp on a separate thread and waits for it to
 * finish. PostRequestHttp configures the request, writes the body through GetRequestStream when
 * there is data, and reads the reply through GetResponseStream. Errors are logged rather than
 * thrown, and failures while building or sending the request also run ResetNetwork.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using talnenia.Common;

namespace talnenia.Controller
{
    /// <summary>
    /// Does the actual http communication to the server
    /// </summary>
    public class CommLayer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string PostRequest(string url, string data, string contentType)
        {
            // Captured by the thread delegate; it stays "" if the worker fails or returns nothing.
            string postResult = "";

            try
            {
                // The caller still blocks because Join waits for the worker. Exceptions raised
                // inside the worker never reach the catch below, so PostRequestHttp handles its
                // own.
                Thread t = new Thread(delegate ()
                {
                    postResult = PostRequestHttp(url, data, contentType);
                });

                t.Start();
                t.Join();
            }
            catch (Exception ex)
            {
                // log the exception and leave it up to the caller to handle this error message properly
                Controller.Log(CommonUtil.GetCurrentMethodName() + "BEGIN: CommLayer.PostRequest with URL =" + url, ex, LogCategory.Exception, LogPriority.Low, true);
            }

            return postResult;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string PostRequestHttp(string url, string data, string contentType)
        {
            string strResponseFromServer = "";

            HttpWebRequest request = null;
            
            try
            {
                // ServicePointManager settings are process-wide, so every later request in the
                // process uses these protocols and skips the Expect: 100-continue handshake.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = contentType;
                // Timeout is in milliseconds: 3 * 60 * 1000 = 180000, which is three minutes.
                request.Timeout = 3 * 60 * 1000;
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version11;
                request.AllowAutoRedirect = true;
                request.MaximumAutomaticRedirections = 1;

                bool requestResult = false;
                // Non-empty data makes this a POST with that body. Otherwise the request keeps
                // HttpWebRequest's default method, GET, and declares a zero-length body.
                if (!string.IsNullOrEmpty(data))
                {
                    request.Method = WebRequestMethods.Http.Post;
                    requestResult = GetRequestStream(request, data);
                }
                else
                {
                    requestResult = true;
                    request.ContentLength = 0;
                }

                // If writing the body failed, no response is requested and the empty string is
                // returned.
                if (requestResult)
                    strResponseFromServer = GetResponseStream(request);
            }
            catch(Exception ex)
            {
                // reset the network settings on catching exception
                ResetNetwork();

                // log the exception and leave it up to the caller to handle this error message properly
                Controller.Log(CommonUtil.GetCurrentMethodName() + "CommLayer.PostRequest Exception =" + ex.ToString(), LogCategory.Exception, LogPriority.Low);
                // request is still null when Create or the cast threw, so the raw url is logged
                // instead.
                Controller.Log(CommonUtil.GetCurrentMethodName() + "CommLayer.PostRequest Url=" + (request != null ? request.RequestUri.AbsoluteUri : url), LogCategory.Exception, LogPriority.Low);
            }
            finally
            {
                if (request != null)
                {
                    // Abort runs on success too, releasing the connection after the response has
                    // been read or given up on.
                    request.Abort();
                }
            }

            return strResponseFromServer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool GetRequestStream(WebRequest request, string strRequestToServer)
        {
            Stream postDataStream = null;

            try
            {
                byte[] byteArray = null;
                // ASCII encoding turns each non-ASCII character into '?', so the body's byte count
                // equals the string's length.
                byteArray = System.Text.Encoding.ASCII.GetBytes(strRequestToServer);
                // ContentLength has to be set before GetRequestStream opens the stream.
                request.ContentLength = byteArray.Length;
                postDataStream = request.GetRequestStream();
                postDataStream.Write(byteArray, 0, byteArray.Length);
                return true;
            }
            catch(Exception ex)
            {
                // reset the network settings on catching exception
                ResetNetwork();

                // log the exception and leave it up to the caller to handle this error message properly
                Controller.Log(CommonUtil.GetCurrentMethodName() + "CommLayer.PostRequest Exception =" + ex.ToString(), LogCategory.Exception, LogPriority.Low);
                Controller.Log(CommonUtil.GetCurrentMethodName() + "CommLayer.PostRequest Url=" + request.RequestUri.AbsoluteUri, LogCategory.Exception, LogPriority.Low);
            }
            finally
            {
                if (postDataStream != null)
                {
                    postDataStream.Close();
                }
            }
            // Reached only through the catch, and tells PostRequestHttp not to ask for a response.
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetResponseStream(WebRequest request)
        {
            WebResponse httpResponse = null;
            StreamReader responseStream = null;
            string strResponseFromServer = "";

            try
            {
                // GetResponse throws WebException for error status codes and timeouts. This catch
                // swallows them, so they are logged here and do not trigger ResetNetwork.
                httpResponse = request.GetResponse();
                responseStream = new StreamReader(httpResponse.GetResponseStream());
                strResponseFromServer = responseStream.ReadToEnd();
            }
            catch (Exception ex)
            {
                // log the exception and leave it up to the caller to handle this error message properly
                Controller.Log(CommonUtil.GetCurrentMethodName() + "CommLayer.PostRequest Exception =" + ex.ToString(), LogCategory.Exception, LogPriority.Low);
                Controller.Log(CommonUtil.GetCurrentMethodName() + "CommLayer.PostRequest Url=" + request.RequestUri.AbsoluteUri, LogCategory.Exception, LogPriority.Low);
            }
            finally
            {
                // The reader is closed before the response, and each is closed only if it was
                // created.
                if (responseStream != null)
                {
                    responseStream.Close();
                }
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
            }
            return strResponseFromServer;
        }

        /// <summary>
        /// Runs the netsh executable with each reset argument in turn. It is called from the catch
        /// blocks of PostRequestHttp and GetRequestStream. Because GetRequestStream returns false
        /// instead of rethrowing, a single failure runs it once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ResetNetwork()
        {
            //reset the socket and IP
            CommonUtil.ExecuteProcess(ControllerConstants.NetshExe, ControllerConstants.Socket_Reset, true, 5);
            CommonUtil.ExecuteProcess(ControllerConstants.NetshExe, ControllerConstants.Socket_IPReset, true, 5);
        }
    }
}
