/*
 * App settings from the profile. The two help links arrive either as a plain value or as an object
 * with a link property, so they are typed dynamic. After deserialization the object form is
 * flattened to its link text, which ToProfile then copies into the Profile.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json.Linq;

namespace Gallerel.Sync.V3Api.PayloadObjects.Profile
{
    [System.Serializable]
    public class App
    {
        public string contactEmail { get; set; }
        public dynamic gettingStartedLink { get; set; }
        public dynamic winHelpLink { get; set; }
        public string syncHostname { get; set; }
        public int sendFile { get; set; }
        public int autoUpdate { get; set; }
        public long appSessionRefreshTime { get; set; }
        public int folderCreate { get; set; }
        public string DefaultEncryptionScheme { get; set; }
        public bool secureContainerRequired { get; set; }
        public Permission permission { get; set; }
        public MailSettings mail { get; set; }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            // For an object, its link member is read dynamically and converted to text; any other
            // value is left as it arrived.
            if (gettingStartedLink is JObject) gettingStartedLink = gettingStartedLink.link.ToString();
            if (winHelpLink is JObject) winHelpLink = winHelpLink.link.ToString();
        }
    }
}
