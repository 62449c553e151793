/*
 * Each constant's value equals its name, so the key of a received message can be compared with
 * these constants as a plain string. Keys that are not in this list are what the Entitlement
 * constructor parses as EntitlementFeatureType names.
 */
namespace talnenia.EntitlementDefinitions.Constants
{
    /// <summary>
    /// The keys of the requests and replies; each names one kind of message.
    /// </summary>
    public static class MessageKey
    {
        public const string ENTITLEMENT_REQUEST_KEY = "ENTITLEMENT_REQUEST_KEY";
        public const string GET_ECOMMID = "GET_ECOMMID";
        public const string GET_SN_REQUEST_KEY = "GET_SN_REQUEST_KEY";
        public const string GET_REGISTRATION_REQUEST_TOKEN = "GET_REGISTRATION_REQUEST_TOKEN";
        public const string CREATE_SN_REQUEST_KEY = "CREATE_SN_REQUEST_KEY";
        public const string GET_SDKPROFILE_KEY = "GET_SDKPROFILE_KEY";
        public const string TUD_REQUEST_KEY = "TUD_REQUEST_KEY";
        public const string UNINSTALL_KEY = "UNINSTALL_KEY";
        /// <summary>
        /// ErrorResponseMessage sets this key. It is also the key of the single message in each
        /// reply that the localhost server's Refuse sends back.
        /// </summary>
        public const string ERROR_RESPONSE_KEY = "ERROR_RESPONSE_KEY";
        public const string ENTITLEMENT_BY_APPID_REQUEST_KEY = "ENTITLEMENT_BY_APPID_REQUEST_KEY";
        public const string GET_SN_BY_APPID_REQUEST_KEY = "GET_SN_BY_APPID_REQUEST_KEY";
        public const string CREATE_SN_BY_APPID_REQUEST_KEY = "CREATE_SN_BY_APPID_REQUEST_KEY";
        public const string ENTITLEMENT_BY_PRODUCT_REQUEST_KEY = "ENTITLEMENT_BY_PRODUCT_REQUEST_KEY";
        public const string GET_SN_BY_PRODUCT_REQUEST_KEY = "GET_SN_BY_PRODUCT_REQUEST_KEY";
    }
}
