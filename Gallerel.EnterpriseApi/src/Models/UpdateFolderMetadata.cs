/*
 * Update body carrying a folder's new name.
 */
namespace Gallerel.EnterpriseApi.Models
{
    public class UpdateFolderMetadata
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
    }
}
