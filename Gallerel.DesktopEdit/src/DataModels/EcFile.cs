/*
 * JSON model for a file name, set during deserialization or by subclasses.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class EcFile
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; protected set; }
    }
}
