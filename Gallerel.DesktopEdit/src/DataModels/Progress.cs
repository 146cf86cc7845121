/*
 * JSON model telling whether a file is being edited and when it was last modified.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class Progress
    {
        [JsonProperty(PropertyName = "fileId")]
        public string FileId { get; set; }

        [JsonProperty(PropertyName = "isEditing")]
        public bool IsEditing { get; set; }

        /// <summary>
        /// Null when the JSON omits the value or sets it to null.
        /// </summary>
        [JsonProperty(PropertyName = "lastModified")]
        public long? LastModified { get; set; }
    }
}
