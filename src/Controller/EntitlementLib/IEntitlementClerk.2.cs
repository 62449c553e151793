/*
 * Declares a callback taking one message object and a contract for looking up entitlements by
 * feature type: as a full entitlement, as a string, or as an existence check.
 */
namespace talnenia.Controller.EntitlementLib
{
    using talnenia.EntitlementDefinitions.Entitlements;
    
    public delegate void ClientHandlerDelegate(object MessageData);
    
    public interface IEntitlementClerk
    {
        EntitlementResponseMessage EntitlementResponse
        {
            get; set;
        }

        string GetFeatureEntitlement(EntitlementFeatureType featureID);
        
        Entitlement GetEntitlement(EntitlementFeatureType entitlementID);
        
        bool FeatureEntitlementExists(EntitlementFeatureType featureID);
    }
}
