/*
 * Body for moving a file to another folder; the class is internal, so only this assembly can build
 * it.
 */
namespace Gallerel.EnterpriseApi.Models
{
    class MoveFileMetadata
    {
        [Newtonsoft.Json.JsonProperty("destinationFolderId")]
        public int DestinationFolderId { get; set; }
    }
}
