/*
 * Builds a lookup of feature entitlements from an entitlement response, either parsed from a JSON
 * string or taken from an already-built message. Each Entitlement is keyed by its FeatureID, and
 * the query methods read only that dictionary, so whichever constructor ran determines what they
 * can find.
 */
namespace talnenia.Controller.EntitlementLib
{
    using talnenia.EntitlementDefinitions.Entitlements;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;
    using System.Linq;
    using System;

    public class EntitlementClerk : IEntitlementClerk
    {
        private IDictionary<EntitlementFeatureType, Entitlement> productFeatures;
        private EntitlementResponseMessage entitlementResponse_;

        /// <summary>
        /// Parses the JSON into a response message and indexes its entitlements; two entries with
        /// the same FeatureID make ToDictionary throw.
        /// </summary>
        public EntitlementClerk(string jsonResponse)
        {
            EntitlementResponse = JObject.Parse(jsonResponse).ToObject<EntitlementResponseMessage>();
            productFeatures = EntitlementResponse.Entitlements.Select(f => new Entitlement(f) )
                                                              .ToDictionary(f=>f.FeatureID, f=>f);
        }


        /// <summary>
        /// Keeps the full message in EntitlementResponse but indexes only the entitlements of the
        /// sub-response chosen by Find for the running application.
        /// </summary>
        public EntitlementClerk(EntitlementResponseMessage entitlementResponse)
        {
            EntitlementResponse = entitlementResponse;
            EntitlementResponseMessage appResponse = Find(entitlementResponse, Common.AppProperties.Instance.ApplicationId);
            if (appResponse != null)
            {
                productFeatures = appResponse.Entitlements.Select(f => new Entitlement(f))
                                                          .ToDictionary(f => f.FeatureID, f => f);
            }
        }
        //compatiblity with the original flat EntitlementResponseMessage
        private EntitlementResponseMessage Find(EntitlementResponseMessage o, Guid v)
        {
            // Returns the first product response whose ApplicationId matches; if none matches, the
            // top-level message itself is used, so its own Entitlements are indexed.
            foreach (EntitlementResponseMessage p in o.ProductResponse)
            {
                if(p.ApplicationId.Equals(v))
                {
                    return p;
                }
            }
            return o;
        }
        public bool FeatureEntitlementExists(EntitlementFeatureType entitlementID)
        {
            return productFeatures.ContainsKey(entitlementID);
        }

        /// <summary>
        /// Returns the entitlement's Value as text, or an empty string when the feature is absent,
        /// so callers cannot tell a missing feature from an empty value.
        /// </summary>
        public string GetFeatureEntitlement(EntitlementFeatureType entitlementID)
        {
            string val = string.Empty;
            Entitlement efs = null;
            productFeatures.TryGetValue(entitlementID, out efs);
            if (efs != null)
                val = efs.Value.ToString();

            return val;
        }

        /// <summary>
        /// Returns null instead of throwing when the feature ID is not in the dictionary.
        /// </summary>
        public Entitlement GetEntitlement(EntitlementFeatureType entitlementID)
        {
            Entitlement entitlement = null;
            try
            {
                entitlement = productFeatures[entitlementID];
            }
            catch(KeyNotFoundException)
            {
                entitlement = null;
            }

            return entitlement;
        }

        public EntitlementResponseMessage EntitlementResponse
        {
            get { return entitlementResponse_; }
            set { entitlementResponse_ = value; }
        }


    }
}
