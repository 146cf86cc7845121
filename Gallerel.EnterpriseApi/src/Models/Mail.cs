/*
 * Outgoing mail payload: recipients and file references are string arrays, while expiry, subject,
 * body and the acl value are plain strings.
 */
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class Mail
    {
        [JsonProperty("expire")]
        public string Expire { get; set; }

        [JsonProperty("files")]
        public string[] Files { get; set; }

        [JsonProperty("to")]
        public string[] To { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("subject")]
        public string Subject { get; set; }

        [JsonProperty("acl")]
        public string Acl { get; set; }
    }
}
