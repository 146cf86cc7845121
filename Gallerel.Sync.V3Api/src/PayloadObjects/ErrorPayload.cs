/*
 * Error fields inherited by Payload and MoveFolderPayload: a numeric code, message text, the
 * parameter and method involved, mitigation text and id, and remote wipe users and token.
 */
namespace Gallerel.Sync.V3Api.PayloadObjects
{
    public class ErrorPayload
    {
        public int code { get; set; }
        public string msg { get; set; }
        public string param { get; set; }
        public string method { get; set; }
        public string mitigation { get; set; }
        public string mitigationId { get; set; }
        public string[] remote_wipe_users { get; set; }
        public string remote_wipe_token { get; set; }

        /// <summary>
        /// The server's error codes that sign the user out.
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// Values come from ServerAccessConstants, so casting code to ErrorCode lines up with
            /// those constants.
            /// </summary>
            Authorization = Sync.Common.ServerAccessConstants.InvalidAccessToken,
            LicenseExpired = Sync.Common.ServerAccessConstants.LicenseExpired
        }
    }
}
