/*
 * Defines the JSON message card posted to a Teams channel; its sections field is a placeholder
 * string that is replaced after serialization.
 */
using Newtonsoft.Json;

namespace talriVel.MailMonkey.Data.SendEngines
{
    public class ChannelMessageCard
    {
        public string summary { get; set; }
        [JsonProperty(PropertyName = "@type")]
        public string type = "MessageCard";
        [JsonProperty(PropertyName = "@context")]
        public string context = "https://schema.org/extensions";
        public string sections = "{{sections}}";
    }
}
