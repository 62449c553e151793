using System;
using System.Collections.Generic;

namespace talnenia.EntitlementDefinitions
{
    /// <summary>
    /// One keyed message. Data is whatever Json.NET makes of the value: a JObject for an object.
    /// </summary>
    public class Message
    {
        public string Key { get; set; }
        public Object Data { get; set; }
    }

    public interface IPayload
    {
        List<Message> Messages { get; set; }
    }

    /// <summary>
    /// What travels, encrypted, between the client and the entitlement server.
    /// </summary>
    public class Payload : IPayload
    {
        public List<Message> Messages { get; set; } = new List<Message>();
    }
}
