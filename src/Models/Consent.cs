/*
 * Shape of the consent record parsed from the consent cookie's JSON. Each JsonProperty maps a
 * snake_case field, and only the approved and denied lists are used in consent checks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElteTo.Episerver.Models
{
    public class Consent
    {

        [JsonProperty("website_uuid")]
        public string WebsiteUUID { get; set; }

        [JsonProperty("consent_url")]
        public string ConsentUrl { get; set; } 

        [JsonProperty("consent_website")]
        public string ConsentWebsite { get; set; }

        [JsonProperty("consents_approved")]
        public List<string> ConsentsApproved { get; set; } 

        [JsonProperty("consents_denied")]
        public List<string> ConsentsDenied { get; set; } 
    }
}
