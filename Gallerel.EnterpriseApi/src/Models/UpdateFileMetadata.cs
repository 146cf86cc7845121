/*
 * Update body carrying a file's new name and expiry, both sent as strings.
 */
namespace Gallerel.EnterpriseApi.Models
{
    public class UpdateFileMetadata
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("expire")]
        public string Expire { get; set; }
    }

}
