/*
 * JSON envelope that holds the server's error entries under the errors key.
 */
using System.Collections.Generic;

namespace Gallerel.EnterpriseApi.Models
{
    public class ErrorList
    {
        [Newtonsoft.Json.JsonProperty("errors")]
        public List<Error> Errors { get; set; }
    }
}
