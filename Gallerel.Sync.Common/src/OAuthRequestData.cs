/*
 * Describes the three OAuth requests the client can make (authorize, token and revoke) and
 * validates each one before it is sent. The abstract base holds the shared client id, host and
 * redirect URI and checks them. The authorize and token classes run that check first and then
 * append their own, while the revoke class replaces it. Each Validate leaves its verdict in
 * IsValid and a newline-separated list of problems in ErrorMessage.
 */
namespace Gallerel.Sync.Common
{
    public abstract class OAuthRequestData
    {
        public string ClientId { get; set; }
        public string Host { get; set; }
        public LoggingCallback LoggingCallback { get; set; }
        public string RedirectUri { get; set; }

        public string ErrorMessage { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// Starts from a clean result on each call, so any derived checks must run after it, not
        /// before.
        /// </summary>
        public void Validate()
        {
            IsValid = true;
            ErrorMessage = string.Empty;

            if (string.IsNullOrEmpty(ClientId))
            {
                IsValid = false;
                ErrorMessage += "ClientId is null or empty\n";
            }
            if (string.IsNullOrEmpty(Host))
            {
                IsValid = false;
                ErrorMessage += "Host is null or empty\n";
            }
            if (string.IsNullOrEmpty(RedirectUri))
            {
                IsValid = false;
                ErrorMessage += "RedirectUri is null or empty\n";
            }
        }
    }

    public class OAuthAuthorizeRequestData : OAuthRequestData
    {
        public OAuthAuthorizeRequestData()
        {
            ResponseType = "code";
            ForceLogin = "1";
            Mobile = "3";
        }

        public string ForceLogin { get; set; }
        public string Mobile { get; set; }
        public string ResponseType { get; set; }
        public string Scope { get; set; }

        /// <summary>
        /// Declared without override, so it hides the base method: a call through an
        /// OAuthRequestData reference runs only the shared checks.
        /// </summary>
        public void Validate()
        {
            // Must come first, because the base call resets IsValid and ErrorMessage and would
            // wipe any messages appended before it.
            base.Validate();

            // ForceLogin and Mobile may be empty; only null fails. Scope is not checked.
            if (ForceLogin == null)
            {
                IsValid = false;
                ErrorMessage += "ForceLogin is null\n";
            }

            if (Mobile == null)
            {
                IsValid = false;
                ErrorMessage += "Mobile is null\n";
            }

            if (string.IsNullOrEmpty(ResponseType))
            {
                IsValid = false;
                ErrorMessage += "ResponseType is null or empty\n";
            }
        }
    }

    public class OAuthTokenRequestData : OAuthRequestData
    {
        /// <summary>
        /// ClientSecret and GrantValue start empty and must be set before Validate can succeed.
        /// Device and ProductName also start empty, which passes their null-only checks.
        /// </summary>
        public OAuthTokenRequestData()
        {
            UserAgent = ServerAccessConstants.UserAgent;
            ProductName = string.Empty;
            Device = string.Empty;
            ClientSecret = string.Empty;
            GrantValue = string.Empty;
        }

        public string ClientSecret { get; set; }
        public string GrantValue { get; set; }
        public string Device { get; set; }
        public GrantTypes GrantType { get; set; }
        public string ProductName { get; set; }
        public InternetProxy Proxy { get; set; }
        public string UserAgent { get; set; }
        public string AdditionalTokenRequestParameter { get; set; }

        /// <summary>
        /// refresh_token is the zero value, so a new request uses it until GrantType is set.
        /// </summary>
        public enum GrantTypes
        {
            refresh_token = 0,
            authorization_code
        };

        public void Validate()
        {
            base.Validate();

            if (string.IsNullOrEmpty(ClientSecret))
            {
                IsValid = false;
                ErrorMessage += "ClientSecret is null or empty\n";
            }
            if (string.IsNullOrEmpty(GrantValue))
            {
                IsValid = false;
                ErrorMessage += "GrantValue is null or empty\n";
            }
            if (Device == null)
            {
                IsValid = false;
                ErrorMessage += "Device is null\n";
            }
            if (ProductName == null)
            {
                IsValid = false;
                ErrorMessage += "ProductName is null\n";
            }
            if (UserAgent == null)
            {
                IsValid = false;
                ErrorMessage += "UserAgent is null\n";
            }
        }
    }

    public class OAuthRevokeRequestData : OAuthRequestData
    {
        /// <summary>
        /// These private members hide the base ClientId, Host and RedirectUri from code holding
        /// this type. Through an OAuthRequestData reference, the base properties remain reachable
        /// and are stored separately from these.
        /// </summary>
        new private string ClientId { get; set; }
        new private string Host { get; set; }
        new private string RedirectUri { get; set; }
        public string Url { get; set; }
        public string AccessToken { get; set; }

        /// <summary>
        /// Skips the base checks, so client id, host and redirect URI are not required. For
        /// example, Url set and AccessToken empty gives IsValid false with only the AccessToken
        /// message.
        /// </summary>
        public void Validate()
        {
            IsValid = true;
            ErrorMessage = string.Empty;

            if (string.IsNullOrEmpty(Url))
            {
                IsValid = false;
                ErrorMessage += "Url is null or empty\n";
            }

            if (string.IsNullOrEmpty(AccessToken))
            {
                IsValid = false;
                ErrorMessage += "AccessToken is null or empty\n";
            }
        }
    }
}
