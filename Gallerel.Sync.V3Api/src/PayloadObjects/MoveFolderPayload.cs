/*
 * Move result: inherited error fields plus new folder id, message and object name, mapped from
 * snake_case JSON names.
 */
using Newtonsoft.Json;

namespace Gallerel.Sync.V3Api.PayloadObjects
{
    public class MoveFolderPayload : ErrorPayload
    {
        [JsonProperty("new_folder_id")]
        public int NewFolderId { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("object_name")]
        public string ObjectName { get; set; }
    }
}
