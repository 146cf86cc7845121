/*
 * Group record mapped from JSON; unlike the other models here, Links is typed as a plain string
 * rather than a list of Link objects.
 */
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class Group
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("dn")]
        public string Dn { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("links")]
        public string Links { get; set; }
    }
}
