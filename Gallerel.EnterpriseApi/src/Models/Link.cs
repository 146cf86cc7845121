/*
 * Link attached to a resource: href becomes a Uri, and the entity string is matched
 * case-insensitively to a LinkEntityType member through JsonEnumConverter.
 */
using System;
using Gallerel.EnterpriseApi.Utilities;
using Gallerel.EnterpriseApi.Models.Enums;
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class Link
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("href")]
        public Uri Href { get; set; }

        [JsonProperty("rel")]
        public string Relation { get; set; }

        [JsonConverter(typeof(JsonEnumConverter<LinkEntityType>))]
        [JsonProperty("entity")]
        public LinkEntityType EntityType { get; set; }
    }
}
