using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class RequestOpen
    {
        [JsonProperty(PropertyName = "fileId")]
        public string FileId { get; set; }

        [JsonProperty(PropertyName = "host")]
        public string Host { get; set; }

        /// <summary>
        /// A plain string here, unlike the GallerelToken object in Metadata.
        /// </summary>
        [JsonProperty(PropertyName = "token")]
        public string Token { get; set; }

        [JsonProperty(PropertyName = "transactionId")]
        public string TransactionId { get; set; }
    }
}
