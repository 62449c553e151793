/*
 * Offers one method per entitlement server operation and turns each reply into a typed event.
 * Initialize points the shared EntitlementClient at a host and registers one handler per message
 * key. Each request method sends its key through the client; the client dispatches the reply to
 * the matching handler, which converts the reply's JObject data and raises the event. The
 * synchronous methods return the raw reply data instead and raise nothing. Initialize has to run
 * before any request, because without it the client has no host and no handlers, and replies reach
 * no event.
 */
using System;
using System.Collections.Generic;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Constants;
using Newtonsoft.Json.Linq;
using talnenia.EntitlementDefinitions.Entitlements;
using talnenia.EntitlementDefinitions.TUDs;

namespace talnenia.Controller.EntitlementLib
{
    /// <summary>
    /// Signature of the static LogEvent hook, which EntitlementClient.WriteLog calls in place of
    /// its file log.
    /// </summary>
    public delegate void LogEvent(string message);
    public delegate void NetSocketEvent();

    public sealed class EntitlementManager
    {
        private static readonly Lazy<EntitlementManager> lazy = new Lazy<EntitlementManager>(() => CreateInstance());

        /// <summary>
        /// When set, every EntitlementClient.WriteLog message goes here and the file log is
        /// skipped. It is static, so one hook serves the whole process.
        /// </summary>
        public static LogEvent LogEvent = null;
        public static NetSocketEvent NetSocketEvent = null;

        /// <summary>
        /// Raised on the thread that made the request, before the request method returns, because
        /// the client blocks and then dispatches on that thread.
        /// </summary>
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetEntitlementsEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> CreateSerialNumberEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetRegistrationTokenEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetEcommIdEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetSerialNumberEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetSDKProfileEvent;
        public event EventHandler<EventArgs<TUDResponse>> GetTUDsEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> UninstallEvent;
        /// <summary>
        /// Carries the error reply as string pairs, or as a single ErrorData entry when the data
        /// does not convert.
        /// </summary>
        public event EventHandler<EventArgs<Dictionary<String, String>>> ErrorEvent;

        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetEntitlementsByAppIdEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetSerialNumberByAppIdEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> CreateSerialNumberByAppIdEvent;

        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetEntitlementsByProductEvent;
        public event EventHandler<EventArgs<EntitlementResponseMessage>> GetSerialNumberByProductEvent;

        public static EntitlementManager Instance
        {
            get
            {
                return lazy.Value;
            }
        }

        private static EntitlementManager CreateInstance()
        {
            return new EntitlementManager();
        }

        /// <summary>
        /// Each key gets this manager's handler. RegisterHandler keeps the first handler per key,
        /// so a second call only changes the host. Exceptions are written to the log rather than
        /// thrown, so a failed setup shows up only there.
        /// </summary>
        public void Initialize(String hostUrl)
        {
            try
            {
                // Reading EntitlementClient.Instance here also creates the client's handler table
                // before any RegisterHandler call.
                EntitlementClient.Instance.UseHost(hostUrl);

                //Register all message handlers with _handlers.

                EntitlementClient.Instance.RegisterHandler(MessageKey.ENTITLEMENT_REQUEST_KEY, OnEntitlementsReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.GET_ECOMMID, OnGetEcommIdReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.GET_SN_REQUEST_KEY, OnGetSNReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.GET_REGISTRATION_REQUEST_TOKEN, OnGetRegistrationReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.CREATE_SN_REQUEST_KEY, OnCreateSNReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.GET_SDKPROFILE_KEY, OnGetSDKProfileReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.TUD_REQUEST_KEY, OnTUDsReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.UNINSTALL_KEY, OnUninstallReceived);
                // Needed for a null reply to be reported, since the client builds an error message
                // only when this key has a handler.
                EntitlementClient.Instance.RegisterHandler(MessageKey.ERROR_RESPONSE_KEY, OnErrorReceived);

                EntitlementClient.Instance.RegisterHandler(MessageKey.ENTITLEMENT_BY_APPID_REQUEST_KEY, OnEntitlementsByAppIdReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.GET_SN_BY_APPID_REQUEST_KEY, OnGetSNByAppIdReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.CREATE_SN_BY_APPID_REQUEST_KEY, OnCreateSNByAppIdReceived);

                EntitlementClient.Instance.RegisterHandler(MessageKey.ENTITLEMENT_BY_PRODUCT_REQUEST_KEY, OnEntitlementsByProductReceived);
                EntitlementClient.Instance.RegisterHandler(MessageKey.GET_SN_BY_PRODUCT_REQUEST_KEY, OnGetSNByProductReceived);
            }
            catch (Exception ex)
            {
                EntitlementClient.WriteLog("Initialize Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns once the reply has been handled, and results arrive only through
        /// GetEntitlementsEvent raised during this call.
        /// </summary>
        public void GetEntitlement(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.ENTITLEMENT_REQUEST_KEY, request);
        }

        /// <summary>
        /// Returns the reply's first message data without raising an event. Pass it to
        /// GetEntitlementResponse, which expects a JObject; null means no reply came back.
        /// </summary>
        public Object GetEntitlementSynchronously(EntitlementRequest request)
        {
            return EntitlementClient.Instance.SyncRequest(MessageKey.ENTITLEMENT_REQUEST_KEY, request);
        }

        /// <summary>
        /// Same blocking, event-free round trip as GetEntitlementSynchronously, for the serial
        /// number key.
        /// </summary>
        public Object GetSyncSerialNumber(EntitlementRequest request)
        {
            return EntitlementClient.Instance.SyncRequest(MessageKey.GET_SN_REQUEST_KEY, request);
        }

        /// <summary>
        /// The reply raises GetSerialNumberEvent on this thread; GetSyncSerialNumber is the variant
        /// that returns data instead.
        /// </summary>
        public void GetSerialNumber(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.GET_SN_REQUEST_KEY, request);
        }

        /// <summary>
        /// The reply raises CreateSerialNumberEvent.
        /// </summary>
        public void CreateSerialNumber(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.CREATE_SN_REQUEST_KEY, request);
        }

        public void GetEcommId(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.GET_ECOMMID, request);
        }

        public void GetSDKProfile(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.GET_SDKPROFILE_KEY, request);
        }

        /// <summary>
        /// The reply is converted to TUDResponse rather than EntitlementResponseMessage and is
        /// raised through GetTUDsEvent.
        /// </summary>
        public void GetTUDs(TUDRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.TUD_REQUEST_KEY, request);
        }

        /// <summary>
        /// The reply goes to OnUninstallReceived, which raises UninstallEvent.
        /// </summary>
        public void Uninstall(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.UNINSTALL_KEY, request);
        }

        public void GetRegistrationToken(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.GET_REGISTRATION_REQUEST_TOKEN, request);
        }

        /// <summary>
        /// Casts to JObject, so null or data of another type throws. ToObject then maps its
        /// properties onto EntitlementResponseMessage.
        /// </summary>
        public EntitlementResponseMessage GetEntitlementResponse(Object responseData)
        {
            return ((JObject)responseData).ToObject<EntitlementResponseMessage>();
        }

        /// <summary>
        /// Every handler below has this shape. A cast or conversion failure propagates out of
        /// ProcessResponse to the code that called the request method.
        /// </summary>
        private void OnEntitlementsReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetEntitlementsEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnGetSNReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetSerialNumberEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnCreateSNReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            CreateSerialNumberEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnGetRegistrationReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetRegistrationTokenEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnGetEcommIdReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetEcommIdEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnGetSDKProfileReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetSDKProfileEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnTUDsReceived(Object responseData)
        {
            TUDResponse tudResponse = ((JObject)responseData).ToObject<TUDResponse>();
            GetTUDsEvent?.Invoke(this, new EventArgs<TUDResponse>(tudResponse));
        }

        private void OnUninstallReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            UninstallEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        /// <summary>
        /// If the data isn't a JObject or doesn't map to string pairs, the catch replaces the
        /// result with one ErrorData entry holding the data's text.
        /// </summary>
        private void OnErrorReceived(Object errorData)
        {
            Dictionary<String, String> errorResponse = new Dictionary<string, string>();
            try
            {
                errorResponse = ((JObject)errorData).ToObject<Dictionary<String, String>>();
            }
            catch
            {
                errorResponse = new Dictionary<string, string>()
                {
                    { "ErrorData", errorData.ToString() },
                };
            }
            // Raised after either branch, so a conversion failure still reaches subscribers as the
            // ErrorData entry.
            ErrorEvent?.Invoke(this, new EventArgs<Dictionary<String, String>>(errorResponse));
        }

        /// <summary>
        /// The by-AppId variants use their own message keys and events, with the same
        /// EntitlementRequest shape.
        /// </summary>
        public void GetEntitlementByAppId(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.ENTITLEMENT_BY_APPID_REQUEST_KEY, request);
        }

        /// <summary>
        /// Blocking, event-free variant that returns the first message's raw data.
        /// </summary>
        public Object GetSyncSerialNumberByAppId(EntitlementRequest request)
        {
            return EntitlementClient.Instance.SyncRequest(MessageKey.GET_SN_BY_APPID_REQUEST_KEY, request);
        }

        public void CreateSerialNumberByAppId(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.CREATE_SN_BY_APPID_REQUEST_KEY, request);
        }

        private void OnEntitlementsByAppIdReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetEntitlementsByAppIdEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnGetSNByAppIdReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetSerialNumberByAppIdEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnCreateSNByAppIdReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            CreateSerialNumberByAppIdEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        /// <summary>
        /// The by-product variants likewise raise GetEntitlementsByProductEvent, or return raw data
        /// from GetSyncSerialNumberByProduct.
        /// </summary>
        public void GetEntitlementByProduct(EntitlementRequest request)
        {
            EntitlementClient.Instance.Request(MessageKey.ENTITLEMENT_BY_PRODUCT_REQUEST_KEY, request);
        }

        public Object GetSyncSerialNumberByProduct(EntitlementRequest request)
        {
            return EntitlementClient.Instance.SyncRequest(MessageKey.GET_SN_BY_PRODUCT_REQUEST_KEY, request);
        }

        private void OnEntitlementsByProductReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetEntitlementsByProductEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }

        private void OnGetSNByProductReceived(Object responseData)
        {
            EntitlementResponseMessage entitlementResponse = ((JObject)responseData).ToObject<EntitlementResponseMessage>();
            GetSerialNumberByProductEvent?.Invoke(this, new EventArgs<EntitlementResponseMessage>(entitlementResponse));
        }
    }

    /// <summary>
    /// Carries one value to event subscribers; Item is read-only and fixed at construction.
    /// </summary>
    public class EventArgs<T>:EventArgs
    {
        private T item;

        public EventArgs(T item)
        {
            this.item = item;
        }

        public T Item
        {
            get { return item; }
        }
    }
}
