/*
 * Root-folder creation body: it inherits the name field and adds a syncable flag.
 */
namespace Gallerel.EnterpriseApi.Models
{
    public class AddRootFolderMetadata : AddNestedFolderMetadata
    {
        [Newtonsoft.Json.JsonProperty("syncable")]
        public bool IsSyncable { get; set; }
    }
}
