/*
 * JSON link entry with relation, entity, target and id, set during deserialization or by
 * subclasses.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class Link
    {
        [JsonProperty(PropertyName = "rel")]
        public string Rel { get; protected set; }

        [JsonProperty(PropertyName = "entity")]
        public string Entity { get; protected set; }

        [JsonProperty(PropertyName = "href")]
        public string Href { get; protected set; }

        /// <summary>
        /// Typed as object so that any JSON value for id can be held.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public object Id { get; protected set; }
    }
}
