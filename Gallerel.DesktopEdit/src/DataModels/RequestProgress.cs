/*
 * JSON request that identifies a file by its id and its host.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class RequestProgress
    {
        [JsonProperty(PropertyName = "fileId")]
        public string FileId { get; set; }

        [JsonProperty(PropertyName = "host")]
        public string Host { get; set; }
    }
}
