/*
 * JSON model of a launch result carrying a single success flag.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class LaunchApp
    {
        [JsonProperty(PropertyName = "success")]
        public bool Success { get; set; }
    }
}
