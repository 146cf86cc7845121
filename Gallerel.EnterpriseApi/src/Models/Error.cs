/*
 * One error entry reported by the server: a code, a message and a field name. It also carries an
 * optional remote-wipe token, a remote-wipe user list and failed ids, each left null when its key
 * is absent.
 */
using System.Collections.Generic;

namespace Gallerel.EnterpriseApi.Models
{
    public class Error
    {
        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; set; }

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; }

        [Newtonsoft.Json.JsonProperty("field")]
        public string Field { get; set; }

        [Newtonsoft.Json.JsonProperty("remoteWipeToken")]
        public string RemoteWipeToken { get; set; }

        [Newtonsoft.Json.JsonProperty("remoteWipeUsers")]
        public List<string> RemoteWipeUsers { get; set; }

        [Newtonsoft.Json.JsonProperty("failedIds")]
        public List<string> FailedIds { get; set; }
    }
}
