/*
 * User account record deserialized from JSON through Newtonsoft attributes. Created is nullable,
 * so a missing date stays null, and the int and bool fields default to 0 and false when their keys
 * are absent. SyncdirId is typed as a string, while BasedirId and MydirId are ints. Flags is kept
 * as a raw integer and is not interpreted here.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class User
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("active")]
        public bool IsActive { get; set; }

        [JsonProperty("suspended")]
        public bool IsSuspended { get; set; }

        [JsonProperty("basedirId")]
        public int BasedirId { get; set; }

        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        [JsonProperty("deleted")]
        public bool IsDeleted { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("flags")]
        public int Flags { get; set; }

        [JsonProperty("mydirId")]
        public int MydirId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("syncdirId")]
        public string SyncdirId { get; set; }

        [JsonProperty("userTypeId")]
        public int UserTypeId { get; set; }

        [JsonProperty("verified")]
        public bool IsVerified { get; set; }

        [JsonProperty("internal")]
        public bool IsInternal { get; set; }

        [JsonProperty("links")]
        public List<Link> Links { get; set; }
    }
}
