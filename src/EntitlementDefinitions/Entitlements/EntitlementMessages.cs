/*
 * Defines the JSON shapes that the client and the entitlement server exchange. A request can nest
 * further requests in ProductRequest, and a response can nest further responses in
 * ProductResponse. Entitlements carries keyed messages, and the Entitlement constructor turns each
 * of these into a feature; there, a key that is not an EntitlementFeatureType name makes
 * Enum.Parse throw. All the lists start empty, so a sender can add to them directly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Newtonsoft.Json;

namespace talnenia.EntitlementDefinitions.Entitlements
{
    /// <summary>
    /// The server's answer for one product, or for several in ProductResponse. An expiration date
    /// that was never set stays at SqlDateTime.MinValue.
    /// </summary>
    public class EntitlementResponseMessage
    {
        public Guid ApplicationId { get; set; }
        public Guid ProductId { get; set; }
        public Guid ECommId { get; set; }
        public Guid BrandId { get; set; }
        public Guid RegistrationToken { get; set; }
        public Guid ReferringAppId { get; set; }
        public string SerialNumber { get; set; }
        public string EmailAddress { get; set; }
        public string ProductName { get; set; }
        public string ProductIcon { get; set; }
        public string ProductVersion { get; set; }
        public string BaseUpdateUrl { get; set; }
        public bool IsSNValid { get; set; }
        /// <summary>
        /// Compare ExpirationDate with SqlDateTime.MinValue.Value to tell an unset date;
        /// default(DateTime) does not match it.
        /// </summary>
        public DateTime ExpirationDate { get; set; } = SqlDateTime.MinValue.Value;
        public int SDKProfileId { get; set; }
        public int InstallType { get; set; }
        public int KeyPriority { get; set; }
        /// <summary>
        /// Json.NET writes and reads a byte array as a Base64 string.
        /// </summary>
        public byte[] SDKProfile { get; set; }
        /// <summary>
        /// This property has no NullValueHandling.Ignore, unlike ProductResponse, so
        /// "Entitlements": null in the JSON replaces the empty list with null.
        /// </summary>
        public List<Message> Entitlements { get; set; } = new List<Message>();

        /// <summary>
        /// Never null: a null in the JSON keeps the empty list.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<EntitlementResponseMessage> ProductResponse { get; set; } = new List<EntitlementResponseMessage>();
    }

    public class EntitlementRequest
    {
        public Guid ApplicationId { get; set; }
        public Guid ProductId { get; set; }
        public Guid ECommId { get; set; }
        public Guid RegistrationToken { get; set; }
        public string SerialNumber { get; set; }
        public string EmailAddress { get; set; }
        public string MACAddress { get; set; }
        public string DeviceName { get; set; }
        public string ProductVersion { get; set; }
        public string LanguageCode { get; set; }
        public string IPAddress { get; set; }
        public string TimeZone { get; set; }
        public bool IsFirstUse { get; set; }
        /// <summary>
        /// A null in the JSON also sets this property to null, because no NullValueHandling.Ignore
        /// applies here.
        /// </summary>
        public List<EntitlementRequest> ProductRequest { get; set; } = new List<EntitlementRequest>();
    }
}
