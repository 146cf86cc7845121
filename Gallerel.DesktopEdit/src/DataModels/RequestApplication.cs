/*
 * JSON request naming a file extension under the key "extension".
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class RequestApplication
    {
        [JsonProperty(PropertyName = "extension")]
        public string Extension { get; set; }
    }
}
