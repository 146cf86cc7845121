/*
 * Holds request paths for the API's folder, mail, file and account endpoints, plus other server
 * paths and HTTP literals, as const strings. Because they are const, their values are copied into
 * calling assemblies at compile time, so changing one needs those assemblies rebuilt.
 */
namespace Gallerel.Sync.V3Api {
    public static class UrlConstants {
        public const string BASE_PATH = "/seos/v3/acfs";

        /// <summary>
        /// Each of these paths spells out BASE_PATH literally instead of building on it, so editing
        /// BASE_PATH alone leaves them unchanged.
        /// </summary>
        public const string FOLDERS_LIST_PATH = "/seos/v3/acfs/folders/list";
        public const string FOLDERS_ADD_PATH = "/seos/v3/acfs/folders/create";
        public const string FOLDERS_SET_PROPERTIES_PATH = "/seos/v3/acfs/folders/updateInfo";
        public const string FOLDERS_MOVE_PATH = "/seos/v3/acfs/folders/move";

        public const string MYFILES_SEND_PATH = "/seos/v3/acfs/mail/send";
        public const string MYFILES_ADD_PATH = "/seos/v3/acfs/files/add";
        public const string MailAttachFile = "/seos/v3/acfs/mail/attachFile";

        public const string WSFILES_DOWNLOAD_PATH = "/seos/v3/acfs/files/download";
        public const string WSFILES_GETPROPERTIES_PATH = "/seos/v3/acfs/files/getInfo";
        public const string WSFILES_REMOVE_PATH = "/seos/v3/acfs/files/delete";

        public const string ACCOUNT_CLIENT_VERSION_PATH = "/seos/v3/acfs/account/clientVersion";
        public const string ACCOUNT_GET_PROFILE_PATH = "/seos/v3/acfs/account/getProfile";
        public const string ACCOUNT_LOGOUT_PATH = "/seos/v3/acfs/account/logout";

        /// <summary>
        /// These three paths lie outside BASE_PATH.
        /// </summary>
        public const string WIPE = "/rest/devices/me/actions/wipe";
        public const string REST_LATEST_VERSION = "/rest/documentation/latestVersion";
        public const string PING_TEST = "/healthz";

        /// <summary>
        /// These are not paths: one is an HTTP method name and the other a content-type value.
        /// </summary>
        public const string PATCH = "PATCH";
        public const string ApplicationJSON = "application/json";
    }
}
