/*
 * JSON model with a running flag and a version string.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class Status
    {
        [JsonProperty(PropertyName = "running")]
        public bool Running { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
