/*
 * Data-contract shape of a server error: a message, an API error code text and a numeric error
 * code.
 */
namespace Gallerel.Sync.Common
{
    using System.Runtime.Serialization;

    [DataContract]
    public class WebExceptionModel
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string EAPICode { get; set; }

        [DataMember]
        public int ErrorCode { get; set; }
    }
}
