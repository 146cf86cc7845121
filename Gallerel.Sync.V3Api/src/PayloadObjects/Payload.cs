/*
 * Flat list response shape: FlatList wraps an error flag and a Payload of file and folder lists,
 * result hash and no-change marker.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Gallerel.Sync.V3Api.PayloadObjects
{
    public class Payload : ErrorPayload
    {
        public List< File> files { get; set; }
        public List<Folder> folders { get; set; }
        public string result_hash { get; set; }
        /// <summary>
        /// A C# name cannot start with a digit, so JsonProperty maps "304_no_change" here.
        /// </summary>
        [JsonProperty(PropertyName = "304_no_change")]
        public int no_change { get; set; }
    }
    public class FlatList
    {
        public int error { get; set; }
        public Payload payload{ get; set; }
    }
}
