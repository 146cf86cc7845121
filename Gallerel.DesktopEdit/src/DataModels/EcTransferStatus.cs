/*
 * JSON model of a transfer's state, with ids, the transaction status, and separate AV and DLP
 * statuses.
 */
using Newtonsoft.Json;

namespace Gallerel.DesktopEdit.DataModels
{
    public class EcTransferStatus
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "transactionId")]
        public string TransactionId { get; set; }

        /// <summary>
        /// The JSON key is "kPObjectId", with a lowercase k and an uppercase P.
        /// </summary>
        [JsonProperty(PropertyName = "kPObjectId")]
        public string KpObjectId { get; set; }

        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }
        
        [JsonProperty(PropertyName = "status")]
        public TransactionStatus Status { get; set; }

        [JsonProperty(PropertyName = "avStatus")]
        public AvDlpStatus AvStatus { get; set; }

        [JsonProperty(PropertyName = "dlpStatus")]
        public AvDlpStatus DlpStatus { get; set; }

        /// <summary>
        /// True only while Status is Unknown or MovedToEc; every other TransactionStatus value
        /// returns false.
        /// </summary>
        public bool IsStatusOnProgress()
        {
            return (Status == TransactionStatus.Unknown || Status == TransactionStatus.MovedToEc);
        }
    }
}
