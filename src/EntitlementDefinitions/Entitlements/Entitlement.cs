using System;

namespace talnenia.EntitlementDefinitions.Entitlements
{
    /// <summary>
    /// One feature read from its message: the key names the feature, the data is its value.
    /// </summary>
    public class Entitlement
    {
        public Entitlement(Message message)
        {
            FeatureID = (EntitlementFeatureType)Enum.Parse(typeof(EntitlementFeatureType), message.Key);
            Value = message.Data;
        }

        public EntitlementFeatureType FeatureID { get; private set; }
        public Object Value { get; private set; }
    }

    /// <summary>
    /// An error reply; its text is the message's data.
    /// </summary>
    public class ErrorResponseMessage : Message
    {
        public ErrorResponseMessage(string text)
        {
            Key = Constants.MessageKey.ERROR_RESPONSE_KEY;
            Data = text;
        }
    }
}
