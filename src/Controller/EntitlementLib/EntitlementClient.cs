/*
 * Sends one keyed request to the entitlement server and hands the reply's messages to handlers
 * registered per key. A request is wrapped in a Payload, serialized to JSON, passed through
 * LockBoxFactory.EncryptStringToString and posted over HTTPS to the host set by UseHost. The reply
 * goes back through decryption and deserialization into a Payload. Request dispatches every reply
 * message to its handler, while SyncRequest returns only the first message's data. The handler
 * table is static and is created when Instance is first read.
 */
using System;
using System.Collections.Generic;
using talnenia.EntitlementDefinitions;
using System.IO;
using System.Threading;
using System.Net.Security;
using talnenia.EntitlementDefinitions.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using talnenia.Common;
using talnenia.EntitlementDefinitions.Entitlements;

namespace talnenia.Controller.EntitlementLib
{
    public class EntitlementClient
    {
        public static EntitlementClient Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private static readonly Lazy<EntitlementClient> lazy = new Lazy<EntitlementClient>(() => CreateInstance());

        private static EntitlementClient CreateInstance()
        {
            // Only this path creates _handlers, so registering or dispatching needs Instance to
            // have been read at least once.
            _handlers = new Dictionary<String, ClientHandlerDelegate>();
            return new EntitlementClient();
        }

        private String _host = String.Empty;

        public void UseHost(String host)
        {
            _host = host;
        }

        private static IDictionary<String, ClientHandlerDelegate> _handlers;

        public EntitlementClient()
        {
        }

        /// <summary>
        /// The first handler registered for a key stays, and a later call with the same key is
        /// ignored rather than replacing it. Returns this so calls can be chained.
        /// </summary>
        public EntitlementClient RegisterHandler(String key, Action<Object> action)
        {
            ClientHandlerDelegate existingHandler;
            if (!_handlers.TryGetValue(key, out existingHandler))
            {
                _handlers.Add(key, new ClientHandlerDelegate(action));
            }
            return this;
        }

        private IPayload PayloadRequest(String key, Object data)
        {
            IPayload responsePayload = new Payload();
            // The round trip runs on a new thread that is joined at once, so the caller still
            // blocks until the reply or failure. The result is whatever ProcessPayloadRequest
            // returned, null included.
            Thread thread = new Thread(() =>
            {
                responsePayload = ProcessPayloadRequest(key, data);
            });
            thread.Start();
            thread.Join();
            return responsePayload;
        }

        private IPayload ProcessPayloadRequest(String key, Object data)
        {
            Message requestMessage = new Message
            {
                Key = key,
                Data = data
            };

            Payload payload = new Payload();
            payload.Messages.Add(requestMessage);

            //get endpoint
            var url = "https://" + _host;

            String postDataString = LockBoxFactory.EncryptStringToString(JsonConvert.SerializeObject(payload));

            IPayload payloadResponse = null;
            // Only the post and the decrypt-and-deserialize steps are inside the try. A failure
            // there is logged and yields null, while an empty reply yields null with no log line.
            try
            {
                string resultdata = Utils.PostToURL(url, postDataString, "application/x-www-form-urlencoded");

                if (!string.IsNullOrEmpty(resultdata))
                {
                    payloadResponse = JsonConvert.DeserializeObject<Payload>(LockBoxFactory.DecryptStringToString(resultdata));
                }
            }
            catch (Exception ex)
            {
                WriteLog("ProcessPayloadRequest Exception: " + ex.ToString());
            } 
            return payloadResponse;
        }

        /// <summary>
        /// Goes to EntitlementManager.LogEvent when one is set, otherwise appends a line to a file
        /// under ProgramData. A failed append is dropped, so it never ends the calling thread.
        /// </summary>
        public static void WriteLog(string message)
        {
            if (EntitlementManager.LogEvent != null)
                EntitlementManager.LogEvent(message);
            else
            {
                try
                {
                    System.IO.File.AppendAllText(@"C:\ProgramData\" + TalneniaFolderPaths.CompanyNameFolder + @"\logs\EntitlementLog.txt", message + "\r\n");
                }
                catch { }
            }
        }

        public void Request(String key, Object data)
        {
            // Blocks for the round trip, then runs the matching handlers on the calling thread
            // before returning.
            IPayload payloadResponse = PayloadRequest(key, data);
            ProcessResponse(payloadResponse);
        }

        public void ProcessResponse(IPayload responsePayload)
        {
            if (responsePayload != null)
            {
                // Messages whose Key has no registered handler are skipped.
                foreach (var message in responsePayload.Messages)
                {
                    ClientHandlerDelegate handler;
                    if (_handlers.TryGetValue(message.Key, out handler))
                    {
                        handler(message.Data);
                    }
                }
            }
            else
            {
                // A null reply, from an empty answer or a caught failure, is turned into an
                // ErrorResponseMessage that is dispatched by key like a real message. This only
                // happens when an error handler is registered; otherwise nothing is reported.
                ClientHandlerDelegate handler;
                if (_handlers.TryGetValue(MessageKey.ERROR_RESPONSE_KEY, out handler))
                {
                    responsePayload = new Payload();
                    var errorResponse = new ErrorResponseMessage("Payload reponse is null from server, may be timed out.");
                    responsePayload.Messages.Add(errorResponse);
                    foreach (var message in responsePayload.Messages)
                    {
                        if (_handlers.TryGetValue(message.Key, out handler))
                        {
                            handler(message.Data);
                        }
                    }
                }
            }
        }

        public Object SyncRequest(String key, Object data)
        {
            IPayload responsePayload = PayloadRequest(key, data);
            Object responseData = null;

            if (responsePayload != null)
            {
                // Only the first message's Data is returned and no handler runs, so synchronous
                // callers get no events. A null reply returns null.
                responseData = responsePayload.Messages[0].Data;
            }

            return responseData;

        }
    }
}
