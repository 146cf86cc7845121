/*
 * Request body for creating a nested folder, sent as JSON with a single name field.
 */
namespace Gallerel.EnterpriseApi.Models
{
    public class AddNestedFolderMetadata
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }
    }
}
