/*
 * Sends keyed requests to an entitlement service and dispatches the replies to registered
 * handlers. Each request becomes a one-message payload that is serialized to JSON, encrypted and
 * posted to a URL built from the host set by UseHost. The reply is decrypted and deserialized.
 * Request routes each reply message to the handler registered under its key, or to the error
 * handler if no reply arrives. SyncRequest instead returns the data of the first reply message.
 * Handlers are kept in one static dictionary that is created when the singleton is first built.
 */
namespace talnenia.Controller.EntitlementLib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using talnenia.EntitlementDefinitions;
    using Newtonsoft.Json;
    using System.Threading;
    using BookLib;
    using System.Net.NetworkInformation;
    using talnenia.Common;

    public class EntitlementClient
    {
        public static EntitlementClient Instance => _instance.Value;
        /// <summary>
        /// Maps a message key to the handler that receives that message's Data; shared by all
        /// callers through the singleton.
        /// </summary>
        private static IDictionary<string, ClientHandlerDelegate> dequeuers_ = null;
        private static readonly Lazy<EntitlementClient> _instance = new Lazy<EntitlementClient>(() => GetInstance());
        private string entitlementHost_ = string.Empty;

        private static EntitlementClient GetInstance()
        {
            // Creates the handler dictionary before the instance exists, so RegisterHandler and
            // ProcessResponse can use it once Instance has been read.
            dequeuers_ = new Dictionary<string, ClientHandlerDelegate>();

            return new EntitlementClient();
        }

        public void UseHost(string host)
        {
            entitlementHost_ = host;
        }

        /// <summary>
        /// Only the first handler for a key is kept; later registrations with the same key are
        /// ignored. Returns this so calls can be chained.
        /// </summary>
        public EntitlementClient RegisterHandler(string key, Action<Object> action)
        {
            ClientHandlerDelegate outDelegate;

            if (!dequeuers_.TryGetValue(key, out outDelegate))
            {
                dequeuers_.Add(key, action.Invoke);
            }

            return this;
        }

        /// <summary>
        /// Runs the transmission on a new thread but joins it at once, so the caller still blocks
        /// until the reply is ready. The result is null if posting failed or the reply was empty.
        /// </summary>
        private IPayload Dequeue(string key, Object data)
        {
            IPayload responsePayload = new Payload();
            Thread thread = new Thread(() => responsePayload = TransmitHandler(key, data));
            thread.Start();
            thread.Join();
            return responsePayload;
        }

        private IPayload TransmitHandler(string key, Object data)
        {
            Message request = new Message() { Key = key, Data = data };
            Payload requestPayload = new Payload();
            requestPayload.Messages.Add(request);

            // The host is inserted into the URL template, so UseHost has to be called first or the
            // host part stays empty.
            string urlAddress = String.Format(EntitlementEngineConstants.REQUEST_API_URL, entitlementHost_);
            var encryptedRequest = EntitlementDefinitions.LockBoxFactory.EncryptStringToString(JsonConvert.SerializeObject(requestPayload));
            IPayload responsePayload = null;
            try
            {
                string result_ = Utils.PostToURL(urlAddress, encryptedRequest, "application/json");
                if (!string.IsNullOrEmpty(result_))
                {
                    // An empty reply leaves responsePayload null, the same result as a failed
                    // post.
                    responsePayload = JsonConvert.DeserializeObject<Payload>(EntitlementDefinitions.LockBoxFactory.DecryptStringToString(result_));
                }

            }
            catch (System.Exception ex)
            {
                // Exceptions from posting, decrypting or deserializing are logged and not
                // rethrown.
                WriteLog("Post error:" + ex.ToString());
            }
            return responsePayload;
        }

        public static void WriteLog(string message)
        {
            if(EntitlementManager.LogEvent!=null)
            {
                EntitlementManager.LogEvent.Invoke(message);
            }
            else
            {
                // With no LogEvent subscriber, each message is appended as one line to
                // _ECErrors.txt in the company folder on the desktop. A failed append is dropped,
                // so it never ends the calling thread.
                try
                {
                    System.IO.File.AppendAllText(DesktopPath.DesktopFolder + TalneniaFolderPaths.CompanyNameFolder + "\\" + "_ECErrors.txt", message + "\r\n");
                }
                catch { }
            }
            
        }

        public void Request(string key, Object data)
        {
            IPayload responsePayload = Dequeue(key, data);
            ProcessResponse(responsePayload);
        }

        /// <summary>
        /// Messages whose key has no registered handler are skipped.
        /// </summary>
        public void ProcessResponse(IPayload responsePayload)
        {
            if (responsePayload != null)
            {
                foreach (Message responseMessage in responsePayload.Messages)
                {
                    ClientHandlerDelegate outDelegate;
                    if (dequeuers_.TryGetValue(responseMessage.Key, out outDelegate))
                    {
                        outDelegate.Invoke(responseMessage.Data);
                    }
                }
            }
            else
            {
                // A null payload is turned into a single error message only when an error handler
                // is registered; otherwise nothing is reported.
                ClientHandlerDelegate outDelegate;
                if (dequeuers_.TryGetValue(Constants.MessageKey.ERROR_RESPONSE_KEY, out outDelegate))
                {
                    responsePayload = new Payload();
                    EntitlementDefinitions.Entitlements.ErrorResponseMessage errorResponse = new EntitlementDefinitions.Entitlements.ErrorResponseMessage("Exception making web call");
                    responsePayload.Messages.Add(errorResponse);
                    foreach (Message responseMessage in responsePayload.Messages)
                    {
                        if (dequeuers_.TryGetValue(responseMessage.Key, out outDelegate))
                        {
                            outDelegate.Invoke(responseMessage.Data);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bypasses the handlers. Only the first reply message's Data is returned, and null is
        /// returned when there is no reply.
        /// </summary>
        public Object SyncRequest(string key, Object data)
        {
            IPayload responsePayload = Dequeue(key, data);
            Object responseData = null;
            if (responsePayload != null)
                responseData = responsePayload.Messages[0].Data;
            return responseData;
        }
    }
}
