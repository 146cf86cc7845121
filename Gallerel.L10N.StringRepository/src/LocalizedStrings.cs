using System;
using System.Collections.Generic;
using System.Globalization;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.L10N.StringRepository.Resources.DesktopEdit;
using Gallerel.L10N.StringRepository.Resources.ServerErrorsEAPI;
using Gallerel.L10N.StringRepository.Resources.ServerErrorsV3;


namespace Gallerel.L10N.StringRepository
{
    ///<summary>
    /// This contains all the Filedrive client PU/SC/STs
    ///</summary>
    public class LocalizedStrings
    {
        #region Resource Wrappers

        private static readonly CommonResource commonResources = new CommonResource();
        private static readonly DesktopEditResource desktopEditResources = new DesktopEditResource();
        private static readonly ServerErrorsEAPIResource serverErrorsEAPIResources = new ServerErrorsEAPIResource();
        private static readonly ServerErrorsV3Resource serverErrorsV3Resources = new ServerErrorsV3Resource();

        /// <summary>
        /// Get the Common STs
        /// </summary>
        public static CommonResource CommonResources
        {
            get { return commonResources; }
        }

        /// <summary>
        /// Get the Desktop Edit client STs
        /// </summary>
        public static DesktopEditResource DesktopEditResources
        {
            get { return desktopEditResources; }
        }

        /// <summary>
        /// Get the Legacy(EAPI/v1) Server STs - the naming convenetion of this server is not great, 
        /// so is call it legacy.
        /// </summary>
        public static ServerErrorsEAPIResource ServerErrorsEAPIResources
        {
            get { return serverErrorsEAPIResources; }
        }

        /// <summary>
        /// Get the current Server STs
        /// </summary>
        public static ServerErrorsV3Resource ServerErrorsV3Resources
        {
            get { return serverErrorsV3Resources; }
        }

        #endregion Resource Wrappers

        #region Server Errors - V3

        /// <summary>
        /// These are the codes reported to the activity view. Each one must also be a key in
        /// ServerErrorsV3, or the flag can never be set.
        /// </summary>
        private static readonly List<string> ServerErrorsV3CodesInActivity = new List<string>
        {
            "2011", "3211", "3220"
        };
      
        /// <summary>
        /// Only this prefix is stripped from the method, so a path with any other prefix stays
        /// whole inside the key.
        /// </summary>
        private const string ServerPrefix = "/v3/acfs/";
        /// <summary>
        /// This stays null until Init runs, and GetServerMessage relies on it being filled.
        /// </summary>
        private static Dictionary<string, string> ServerErrorsV3 = null;
        public static Dictionary<string, string> DesktopEditErrors = null;

        /// <summary>
        /// UI driven strings are initialized here to avoid problems with static var initialization sequences
        /// </summary>
        public static void Init()
        {
            //
            //V3 errors
            //
            ServerErrorsV3 = new Dictionary<string, string>
            {
                {"0", ServerErrorsV3Resource._0},
                {"1000", ServerErrorsV3Resource._1000},
                {"1001", ServerErrorsV3Resource._1001},
                {"111", ServerErrorsV3Resource._111},
                {"112", ServerErrorsV3Resource._112},
                {"113", ServerErrorsV3Resource._113},
                {"2000", ServerErrorsV3Resource._2000},
                {"2000-100", ServerErrorsV3Resource._2000_100},
                {"2011", ServerErrorsV3Resource._2011},
                {"3000", ServerErrorsV3Resource._3000},
                {"3001", ServerErrorsV3Resource._3001},
                {"3001-comments", ServerErrorsV3Resource._3001_comments},
                {"3001-files", ServerErrorsV3Resource._3001_files},
                {"3001-folders", ServerErrorsV3Resource._3001_folders},
                {"3002", ServerErrorsV3Resource._3002},
                {"3002-files/create", ServerErrorsV3Resource._3002_files_create},
                {"3002-folders/create", ServerErrorsV3Resource._3002_folders_create},
                {"3002-members/create", ServerErrorsV3Resource._3002_members_create},
                {"3002-members/update", ServerErrorsV3Resource._3002_members_update},
                {"3206", ServerErrorsV3Resource._3206},
                {"3211", ServerErrorsV3Resource._3211},
                {"3217", ServerErrorsV3Resource._3217},
                {"3220", ServerErrorsV3Resource._3220},
                {"3404", ServerErrorsV3Resource._3404},
                {"91", ServerErrorsV3Resource._91},
                {"92", ServerErrorsV3Resource._92},
                {"93", ServerErrorsV3Resource._93},
                {"94", ServerErrorsV3Resource._94},
                {"999", ServerErrorsV3Resource._999},
                //OAuth2 errors
                {"access_denied", ServerErrorsV3Resource.access_denied},
                {"invalid_client", ServerErrorsV3Resource.invalid_client},
                {"invalid_request", ServerErrorsV3Resource.invalid_request},
                {"invalid_scope", ServerErrorsV3Resource.invalid_scope},
                {"remote_wipe", ServerErrorsV3Resource.remote_wipe},
                {"unauthorized_client", ServerErrorsV3Resource.unauthorized_client}
            };

            // Init rebuilds both tables each time it is called, so the current resource culture at
            // that moment decides the text.
            DesktopEditErrors = new Dictionary<string, string>
            {
                { "AntiVirusDisallowed", DesktopEditResource.AntiVirusDisallowed},
                { "DownloadFailed", DesktopEditResource.DownloadFailed},
                { "DownloadingFile", DesktopEditResource.DownloadingFile},
                { "ECRequestFailed", DesktopEditResource.ECRequestFailed},
                { "FileAlreadyOpened", DesktopEditResource.FileAlreadyOpened},
                { "FileAVDisallowed", DesktopEditResource.FileAVDisallowed},
                { "FileCannotOpen", DesktopEditResource.FileCannotOpen},
                { "FileDLPDisallowed", DesktopEditResource.FileDLPDisallowed },
                { "FileGenericError", DesktopEditResource.FileGenericError },
                { "FileNotSupported", DesktopEditResource.FileNotSupported},
                { "FileUploadLicenseExpired", DesktopEditResource.FileUploadLicenseExpired},
                { "HostError", DesktopEditResource.HostError},
                { "HostMismatch", DesktopEditResource.HostMismatch},
                { "NotAuthorizedToEdit", DesktopEditResource.NotAuthorizedToEdit},
                { "OnAntiVirusScanning", DesktopEditResource.OnAntiVirusScanning },
                { "PeekFailed", DesktopEditResource.PeekFailed },
                { "UploadFailed", DesktopEditResource.UploadFailed},
            };

        }
        /// <summary>
        /// Get a server error message 
        /// </summary>
        /// <param name="code">the server result code</param>
        /// <param name="method">the api method</param>
        /// <param name="serverMessage">the actual server supplied message</param>
        public static string GetServerMessage(int code, string method, string serverMessage, string[] remoteWipeUsers)
        {
            // Callers of this overload never see the activity flag, so the value is thrown away.
            bool addToActivityWindowResult;
            return GetServerMessage(code, method, serverMessage, remoteWipeUsers, out addToActivityWindowResult);
        }

        /// <summary>
        /// Get a server error message 
        /// </summary>
        /// <param name="serverCode">the server result code</param>
        /// <param name="method">the api method</param>
        /// <param name="serverMessage">the actual server supplied message</param>
        /// <param name="addToActivityWindowResult">success boolean value to pass to the add to activity window, failure == true</param>
        public static string GetServerMessage(int serverCode, string method, string serverMessage, string[] remoteWipeUsers, out bool addToActivityWindowResult)
        {
            // The out value is set on every path. It is true only in the bare-code case described
            // below.
            addToActivityWindowResult = false;
            // The invariant culture keeps the digits in the same form as the dictionary keys,
            // whatever the thread culture is. A negative code, such as -1, gives "-1" and only
            // matches through the later fallbacks.
            string key = serverCode.ToString(CultureInfo.InvariantCulture);
            string codeKey = key;

            //
            //Fix up the method - remove the api prefix
            if (!String.IsNullOrEmpty(method))
            {
                // Replace removes every occurrence of the prefix, not only a leading one. For
                // example, "/v3/acfs/files/create" becomes "files/create", giving the key
                // "3002-files/create" for code 3002.
                string tMethod = method.Replace(ServerPrefix, string.Empty);
                key = key + "-" + tMethod;
            }

             //figure out special cases
            if (remoteWipeUsers != null && remoteWipeUsers.Length > 0)
            {
                // Any non-empty remoteWipeUsers list replaces the whole key, so the code and
                // method are ignored and the remote wipe text wins whenever its entry exists.
                key = "remote_wipe";
            }
            
            //get the message string
            string result;
            bool rc;
            // Lookup order: full key (code plus method, or "remote_wipe"), then the key cut at the
            // first "/", then the bare code, then the server's own text, then the generic server
            // error. Init must have run first; otherwise ServerErrorsV3 is null and this call
            // throws.
            rc = ServerErrorsV3.TryGetValue(key, out result);

            //if the key didn't work the first time, then trim off any version suffix, forexample '-v2'
            //or any remote path (for the folder/sub-folder/sub-sub-folder)
            if (!rc)
            {
                // Cutting at the first "/" keeps only the code plus the first method segment. For
                // example, "3002-files/create/extra" misses, then "3002-files" is tried, which is
                // not a key, so the bare "3002" entry is used next.
                int i = key.IndexOf("/", StringComparison.Ordinal);
                if (i != -1)
                {
                    key = key.Substring(0, i);
                    rc = ServerErrorsV3.TryGetValue(key, out result);
                }
            }

            if (!rc)
            {
                rc = ServerErrorsV3.TryGetValue(codeKey, out result);
                // The activity flag is set only when the message comes from the bare-code
                // fallback. If a method-specific or trimmed key matched first, the flag stays
                // false even for a listed code.
                if (rc && ServerErrorsV3CodesInActivity.Contains(codeKey))
                {
                    addToActivityWindowResult = true;
                }
            }

            if (!rc)
            {
                // A whitespace-only server message is skipped, so it falls through to the generic
                // server error below.
                if (!string.IsNullOrWhiteSpace(serverMessage))
                    result = serverMessage;
            }
            
            // finally, if we didn't get a message, return something standard
            if (string.IsNullOrEmpty(result))
                result = CommonResource.ServerError;
            return result;
        }

        #endregion
    }
}
