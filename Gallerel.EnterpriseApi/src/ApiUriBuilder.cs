/*
 * Builds absolute request URIs for the REST API by joining a caller-supplied host string with
 * relative resource paths for users, mail, folders and files. Each static method formats one path
 * template with an id, appends any fixed query string, and wraps the result in a Uri. No state is
 * kept between calls. The host is prefixed with no separator added, so it must end with a slash
 * for the paths to join correctly.
 */
using System;
using System.Text;

namespace Gallerel.EnterpriseApi
{
    class ApiUriBuilder
    {
        // API Versions
        internal const string EnterpriseApiVersion6 = "6";
        internal const string EnterpriseApiVersion81 = "8.1";

        // Generic strings used in all URIs
        internal const string FullNoLinksModeParameter = "mode=full_no_links";
        internal const string ReturnEntityParameter = "returnEntity=true";
        /// <summary>
        /// The placeholder takes an access token, giving a header value such as "Bearer abc".
        /// </summary>
        internal const string AuthorizationHeaderValueFormat = "Bearer {0}";
        internal const string ApiVersionHeaderKey = "X-Gallerel-Version";

        // Users
        internal const string UserBaseUrl = @"rest/users/{0}";

        // Mail
        internal const string SendFileUri = @"rest/mail/actions/sendFile";

        // Folders
        internal const string FolderBaseUrl = @"rest/folders/{0}";
        internal const string AddFolderUrl = @"rest/folders/{0}/folders";
        internal const string UploadFileToFolderUrl = @"rest/folders/{0}/files";

        // Files
        internal const string FileBaseUrl = @"rest/files/{0}";

        internal static Uri MakeGetCurrentUserUri(string host)
        {
            // The literal "me" takes the place of a numeric user id, giving rest/users/me.
            return new Uri(host + string.Format(UserBaseUrl, "me"));
        }

        internal static Uri MakeGetUserUri(string host, int userId)
        {
            return new Uri(host + string.Format(UserBaseUrl, userId));
        }

        internal static Uri MakeGetUserSettingsUri(string host, int userId)
        {
            // Extends the single-user path, so user 5 gives rest/users/5/settings.
            return new Uri(host + string.Format(UserBaseUrl, userId) + @"/settings");
        }

        internal static Uri MakeMailSendFileUri(string host)
        {
            return new Uri(host + SendFileUri);
        }

        internal static Uri MakeBaseFolderUri(string host, int folderId)
        {
            return new Uri(host + string.Format(FolderBaseUrl, folderId));
        }

        internal static Uri MakeGetFolderUri(string host, int folderId)
        {
            // Asks for permissions, creator and members to be included in the returned folder.
            return new Uri(host + string.Format(FolderBaseUrl, folderId) +
                @"?with=(permissions,creator,members)&mode=full_no_links");
        }

        internal static Uri MakeAddFolderUri(string host, int parentFolderId)
        {
            return new Uri(host + string.Format(AddFolderUrl, parentFolderId) +
                @"?with=(creator)&returnEntity=true&mode=full_no_links");
        }

        internal static Uri MakeUploadFileToFolderUri(string host, int folderId)
        {
            return new Uri(host + string.Format(UploadFileToFolderUrl, folderId) +
                @"?returnEntity=true&mode=full_no_links");
        }

        internal static Uri MakeFileBaseUri(string host, int fileId)
        {
            return new Uri(host + string.Format(FileBaseUrl, fileId));
        }

        internal static Uri MakeMoveFilesToFolderUri(string host, params int[] fileIds)
        {
            // Formatting the file template with the action text gives the base
            // "rest/files/actions/move?id:in=", to which the ids are then appended.
            StringBuilder uri = new StringBuilder(host + string.Format(FileBaseUrl, @"actions/move?id:in="));
            for (int i = 0; i < fileIds.Length; i++)
            {
                uri.Append(fileIds[i]);
                // A comma goes between ids and '&' after the last one, so ids 3 and 7 give
                // "id:in=3,7&" before the fixed parameters are added.
                uri.Append(i < fileIds.Length - 1 ? ',' : '&');
            }
            uri.Append(ReturnEntityParameter);
            uri.Append(@"&");
            uri.Append(FullNoLinksModeParameter);
            return new Uri(uri.ToString());
        }
    }
}
