/*
 * Turns JSON text into plain .NET values by recursion: objects become Dictionary<string, object>,
 * arrays become List<object>, and scalars become the JValue's underlying value.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelviVan.Lib
{
    public static class JsonObject
    {
        public static object Deserialize(string json)
        {
            return ToJsonObject(JToken.Parse(json));
        }

        private static object ToJsonObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return token.Children<JProperty>()
                        .ToDictionary(prop => prop.Name,
                            prop => ToJsonObject(prop.Value));

                case JTokenType.Array:
                    return token.Select(ToJsonObject).ToList();

                default:
                    // JSON null gives null; integers arrive as long, and date-like strings may
                    // already be parsed into DateTime.
                    return ((JValue)token).Value;
            }
        }
    }
}
