/*
 * Wraps an entitlement reply and answers lookups by feature type from a dictionary that a
 * constructor builds once. The JSON constructor indexes every entitlement in the parsed reply. The
 * message constructor first narrows the reply to the product response whose ApplicationId matches
 * AppProperties.Instance.ApplicationId. Lookups only read that dictionary, and EntitlementResponse
 * keeps the reply as it was given.
 */
using talnenia.Common;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Entitlements;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace talnenia.Controller.EntitlementLib
{
     public class EntitlementClerk : IEntitlementClerk
    {
        private IDictionary<EntitlementFeatureType, Entitlement> _entitlements;
        private EntitlementResponseMessage _entitlementResponse;

        public EntitlementClerk(string jsonResponse)
        {
            this.EntitlementResponse = JObject.Parse(jsonResponse).ToObject<EntitlementResponseMessage>();
            // Keys are FeatureID values, and ToDictionary throws on a repeated key, so a reply
            // that lists one feature twice makes construction fail.
            _entitlements = this.EntitlementResponse.Entitlements
                .Select(e => new Entitlement(e))
                .ToDictionary(e => e.FeatureID, e => e);
        }

        public EntitlementClerk(EntitlementResponseMessage entitlementResponse)
        {
            this.EntitlementResponse = entitlementResponse;
            var productEntitlementResponse = GetProductEntitlements(entitlementResponse, AppProperties.Instance.ApplicationId);
            if (productEntitlementResponse != null)
            {
                _entitlements = productEntitlementResponse.Entitlements
                    .Select(e => new Entitlement(e))
                    .ToDictionary(e => e.FeatureID, e => e);
            }
        }

        /// <summary>
        /// Returns the first product response whose ApplicationId equals appId. The scan stops at
        /// that match, so a later response with the same id is ignored.
        /// </summary>
        private EntitlementResponseMessage GetProductEntitlements(EntitlementResponseMessage entireEntitlementResponse, Guid appId)
        {
            foreach (EntitlementResponseMessage productResponse in entireEntitlementResponse.ProductResponse)
            {
                if (productResponse.ApplicationId.Equals(appId))
                {
                    return productResponse;
                }
            }
            //Can't limit entitlements for old apps, return remaining entitlements
            return entireEntitlementResponse;
        }

        public bool FeatureEntitlementExists(EntitlementFeatureType entitlementID)
        {
            return _entitlements.ContainsKey(entitlementID);
        }

        /// <summary>
        /// Returns the entitlement's Value as text, or an empty string when the feature is absent.
        /// Use FeatureEntitlementExists to tell an absent feature from one whose text is empty.
        /// </summary>
        public string GetFeatureEntitlement(EntitlementFeatureType entitlementID)
        {
            var featureValue = string.Empty;
            Entitlement e = null;
            _entitlements.TryGetValue(entitlementID, out e);
            if (e != null)
            {
                featureValue = e.Value.ToString();
            }
            return featureValue;
        }

        /// <summary>
        /// Yields null instead of throwing when the feature is absent, by catching the indexer's
        /// KeyNotFoundException.
        /// </summary>
        public Entitlement GetEntitlement(EntitlementFeatureType entitlementID)
        {
            Entitlement entitlement = null;
            try
            {
                entitlement = _entitlements[entitlementID];
            }
            catch (KeyNotFoundException)
            {
                entitlement = null;
            }
            return entitlement;
        }

        public EntitlementResponseMessage EntitlementResponse
        {
            get { return _entitlementResponse; }
            set { _entitlementResponse = value; }
        }
    }
}
