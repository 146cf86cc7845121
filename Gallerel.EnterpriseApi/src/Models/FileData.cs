/*
 * Reads a response whose data array holds File records.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gallerel.EnterpriseApi.Models
{
    public class FileData
    {
        [JsonProperty("data")]
        public List<File> Files { get; set; }
    }
}
