/*
 * Named permission entry on a folder; Folder's roll-up finds entries by Name and reads only
 * IsAllowed, not IsEnabled.
 */
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class Permission
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("allowed")]
        public bool IsAllowed { get; set; }

        [JsonProperty("enabled")]
        public bool IsEnabled { get; set; }
    }
}
