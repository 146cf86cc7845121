/*
 * Collects the fixed strings and numbers used when talking to the server. These include URL pieces
 * for OAuth and REST, HTTP method and content type values, the API version and its header name,
 * and the client user agent. It also holds numeric error codes, EAPI error strings and the file
 * size limit.
 */
using System;
using System.Linq;

namespace Gallerel.Sync.Common
{
    public class ServerAccessConstants
    {
        public const string NoChange304 = "304_no_change";
        public const string HTTPS = "https://";
        public const string REDIRECT_URI = "/oauth_callback.php";
        public const string OAUTH_AUTHORIZE = "/oauth/authorize";
        public const string ACCESS_TOKEN_URL = "/oauth/token";
        public const string FormUrlEncoded = "application/x-www-form-urlencoded";
        public const string POST = "POST";
        public const string GET = "GET";
        public const string ACCESS_TOKEN = "access_token";
        public const string REST_BASE_PATH = "/rest";
        public const string EAPI_VERSION = "8.1";
        public const string EAPI_VERSION_HEADER_PARAMETER = "X-Gallerel-Version";
        public const string UserAgent = "bridafen/1 (WindowsClient)";

        // each API call has different error code for expired token
        // file api returns 91, when token expires
        public const int InvalidAccessToken = 91;
        /// <summary>
        /// Numeric codes, unlike the EAPI string codes below.
        /// </summary>
        public const int ForbiddenFileTypeCode = 3217;
        public const int LicenseExpired = 5001;
        public const string UnauthorizedDesktopEdit = "UnauthorizedDesktopEdit";        
        public const string DLPLockedKey = "locked";
        public const string EAPILicenseExpired = "ERR_LICENSE_EXPIRED";

        /// <summary>
        /// possible error responses from EAPI when uploading.
        /// Symantec quarantined the file.
        /// </summary>
        public const string EAPIQuarantined = "ERR_ENTITY_VIRUS_FOUND";
        public const string EAPINoUserAccess = "ERR_ACCESS_USER";
        public const string EAPIEntityNotFound = "ERR_ENTITY_NOT_FOUND";
        public const string EAPIEntityDeletedPermanently = "ERR_ENTITY_DELETED_PERMANENTLY";
        public const string EAPIEntityExists = "ERR_ENTITY_EXISTS";
        public const string EAPIBlacklistedMail = "ERR_USER_TYPE_NO_ACCESS";
        public const string EAPIExternalMailDisabled = "ERR_PROFILE_SEND_FILE_EXTERNAL_DISABLED";
        /// <summary>
        /// The L suffix makes the product a long; in int arithmetic, 4*1024*1024*1024 would
        /// overflow. The value is 4294967296.
        /// </summary>
        public const long MaxFileSize = 4L * 1024 * 1024 * 1024; //4GB
    }
}
