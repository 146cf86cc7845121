/*
 * Holds the settings for building an HTTP request and checks them before use. The constructor
 * presets a form-encoded POST with the client user agent, so a caller usually only supplies Url,
 * then calls Validate and reads IsValid and ErrorMessage. RestRequestData adds a token, and
 * OAuthTokenResponseData carries a raw response or error.
 */
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Sync.Common
{
    public class CreateRequestData
    {
        public CreateRequestData()
        {
            ContentType = ServerAccessConstants.FormUrlEncoded;
            Method = ServerAccessConstants.POST;
            UserAgent = ServerAccessConstants.UserAgent;
        }

        public string ContentType { get; set; }
        public string Method { get; set; }
        public InternetProxy Proxy { get; set; }
        public string Url { get; set; }
        public string UserAgent { get; set; }
        public LoggingCallback LoggingCallback { get; set; }

        public string ErrorMessage { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// Resets the result on every call, then appends one newline-terminated message per failed
        /// check. For example, with Url and UserAgent both empty, IsValid is false and ErrorMessage
        /// holds the Url message followed by the UserAgent message. Proxy and LoggingCallback are
        /// not checked.
        /// </summary>
        public void Validate()
        {
            IsValid = true;
            ErrorMessage = string.Empty;

            if (string.IsNullOrEmpty(ContentType))
            {
                IsValid = false;
                ErrorMessage += "ContentType is null or empty\n";
            }
            if (string.IsNullOrEmpty(Method))
            {
                IsValid = false;
                ErrorMessage += "Method is null or empty\n";
            }
            if (string.IsNullOrEmpty(Url))
            {
                IsValid = false;
                ErrorMessage += "Url is null or empty\n";
            }
            if (string.IsNullOrEmpty(UserAgent))
            {
                IsValid = false;
                ErrorMessage += "UserAgent is null or empty\n";
            }
        }
    }

    public class RestRequestData : CreateRequestData
    {
        /// <summary>
        /// The inherited Validate does not check this.
        /// </summary>
        public string Token { get; set; }
    }

    public class OAuthTokenResponseData
    {
        public string Error { get; set; }
        public string Response { get; set; }
    }
}
