/*
 * Holds a message with an error flag, text, a timestamp and a string map of data, and converts it
 * to and from JSON text with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace ZigbeeLib
{
    /// <summary>
    /// OptIn means only members marked JsonProperty are serialized or read.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonMessage
    {
        [JsonProperty]
        public Boolean error { get; set; }
        [JsonProperty]
        public String message { get; set; }
        [JsonProperty]
        public String timestamp { get; set; }

        [JsonProperty]
        public Dictionary<String,String> data = new Dictionary<string,string>();

        public String ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static JsonMessage Deserialize(String jsonString)
        {
            return JsonConvert.DeserializeObject<JsonMessage>(jsonString);
        }
    }
}
