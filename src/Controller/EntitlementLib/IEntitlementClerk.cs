/*
 * Lookup contract that EntitlementClerk fulfils: the held reply, plus feature queries by
 * EntitlementFeatureType for callers that use the interface.
 */
using talnenia.EntitlementDefinitions.Entitlements;

namespace talnenia.Controller.EntitlementLib
{
    public interface IEntitlementClerk
    {
        EntitlementResponseMessage EntitlementResponse { get; set; }
        string GetFeatureEntitlement(EntitlementFeatureType featureID);
        Entitlement GetEntitlement(EntitlementFeatureType entitlementID);
        bool FeatureEntitlementExists(EntitlementFeatureType featureID);
    }
}
