using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelviVan.Lib
{
    /// <summary>
    /// A websocket message: {"type": …, "data": {…}}.
    /// </summary>
    public class Message
    {
        public string Type;
        public Dictionary<string, object> Data;

        public Message(string type, Dictionary<string, object> data)
        {
            Type = type;
            Data = data;
        }

        public string Dump()
        {
            // A null Data is written as "data": null.
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                {"type", Type},
                {"data", Data}
            });
        }

        public static Message Parse(string text)
        {
            // A missing "type" throws; a missing or null "data" becomes an empty dictionary.
            var message = (Dictionary<string, object>)JsonObject.Deserialize(text);
            return new Message((string)message["type"],
                message.TryGetValue("data", out var data) && data != null ? (Dictionary<string, object>)data : new Dictionary<string, object>());
        }
    }
}
