/*
 * Membership entry of a folder: a role id, the member's user id, and nested User and Group
 * objects, each null when its key is omitted.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class FolderMember
    {
        [JsonProperty("roleId")]
        public int RoleId { get; set; }

        [JsonProperty("user")]
        public User User { get; set; }

        [JsonProperty("links")]
        public List<Link> Links { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("group")]
        public Group Group { get; set; }
    }
}
