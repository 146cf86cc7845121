/*
 * Mail settings: an access list of strings, the enabled send option, and default and maximum link
 * expiry as integers.
 */
using System.Collections.Generic;

namespace Gallerel.Sync.V3Api.PayloadObjects.Profile
{
    [System.Serializable]
    public class MailJsonData
    {
        public List<string> ACL { get; set; }
        public SendOptionEnabled sendOptionEnabled { get; set; }
        public int defaultLinkExpiry { get; set; }
        public int maxLinkExpiry { get; set; }
    }
}
