namespace Gallerel.Sync.Common.Interfaces
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Gateway for all server calls. Failures are reported through result objects and events, not
    /// thrown.
    /// </summary>
    public interface IServerFacade
    {
        event Action<string, string> UploadFail;

        event Action<string> LogError;

        event Action<string, bool> DisplayMessage;

        event Action<string, string, bool> QueueMessage;

        event Action<string, string> ShowOnceMessage;

        event Action<string> WipeAction;

        event Action InvalidAccess;

        event Action EmailFilesCompletedSuccessfully;

        event Action SendingMessageStarted;

        event Action<string> EmailFilesError;

        event Action<string> EmailFilesMessage;

        event Action<int> UploadProgress;

        /// <summary>
        /// Raised with the new authorization state.
        /// </summary>
        event Action<AuthorizationState> AuthorizationState;

        /// <summary>
        /// Carries the new status and a flag sent with it.
        /// </summary>
        event Action<ConnectivityStatus, bool> ConnectionStatusChanged;

        event Action<int> RetryingToConnect;

        event Action<ReasonNotToSync, string> AddToNotSyncable;

        /// <summary>
        /// FullPath, Size in bytes, max file size in bytes.
        /// </summary>
        event Action<string, long, long> FileExceedsMaxSizeToSend;

        AuthorizationState AuthState { get; set; }

        string AccessToken { get; set; }

        ConnectivityStatus ConnectionStatus { get; }

        /// <summary>
        /// True - if status of connection with server is Connected and AuthState is Authorized, False in other cases.
        /// </summary>
        bool ConnectedToServerAndAuthorized { get; }

        /// <summary>
        /// Path to the profile config.
        /// </summary>
        string ProfileConfigPath { get; set; }

        /// <summary>
        /// Id of root folder for synchronization.
        /// </summary>
        string SyncDirId { get; }

        void StopAttachingFiles();

        void SuspendPingCalls();

        void ResumePingCalls();

        Profile GetAccountProfile();

        /// <summary>
        /// Lists the top folders, and every subfolder and file when allSubfoldersAndFiles is true.
        /// </summary>
        Task<RevInfoContainer> GetTopFolders(bool allSubfoldersAndFiles, CancellationToken cancellationToken);

        CurrentVersion GetClientVersion(string version);

        /// <summary>
        /// Calls GetRevInfo() on server to get RevInfo for subfolder/file.
        /// </summary>
        Task<RevInfo> GetFileInfo(string folder, string fileId);

        Task<bool> RenameFolder(string newName, string folderId);

        /// <summary>
        /// Renames file on the server side.
        /// <para>Returns null if file was renamed successfully, RenameFailed object otherwise.</para>
        /// </summary>
        Task<RenameFailed> RenameFile(string fileId, string newName, CancellationToken cancellationToken);

        /// <summary>
        /// Returns null if file was removed successfully, DeleteFailed otherwise.
        /// </summary>
        Task<DeleteFailed> RemoveFile(string folderId, string fileId, string fullFilePath);

        /// <summary>
        /// The result carries the success flag and a message.
        /// </summary>
        Task<OperationState<string>> MoveFolder(int sourceFolderId, int destinationFolderId);

        Task<OperationState<string>> MoveFile(int sourceFileId, int destinationFolderId);

        Task<OperationState<RevInfo>> UploadFile(
            string folderId,
            string path,
            string fName,
            CancellationToken cancellationToken,
            string md5 = "");

        /// <summary>
        /// The result carries the new folder's data and an UploadFolderSuccessCode.
        /// </summary>
        Task<UploadFolderState<RevInfo>> UploadFolder(string name, string riPath, bool topFolder, string parentId);

        Task<DeleteFailed> RemoveFolder(string folderId, string fullPath);

        /// <summary>
        /// Downloads to a temporary path, reporting progress; when checkMd5 is set the downloaded
        /// file's hash is checked.
        /// </summary>
        Task<DownloadResult> DownloadFile(
            RevInfo revInfo,
            string tempFilePath,
            CancellationToken cancellationToken,
            IProgress<int> progressProvider,
            bool checkMd5);

        void Logout();

        void ConfirmWipe(string remoteWipeToken);

        string GetLoginUrl();

        GallerelToken GetToken(string authCode);

        IMailSettings GetMailSettings(bool getCached = false);

        Task SendFileAsync(IMessage data);

        /// <summary>
        /// Holds the parsed listing from the most recent response.
        /// </summary>
        RevInfoContainer AllEntitiesFromLastResponse { get; }

        Task Ping();

        void UpdateInternetProxy();

        void ClearProfileData();

        /// <summary>
        /// Checks json string for error.
        /// </summary>
        /// <param name="jsonStr">JSon string cotains returned response.</param>
        /// <param name="checkJsonStrForErrorCode">Determnines where jsonStr string contains error code or not.</param>
        /// <param name="displayMessage">Show error message or not.</param>
        /// <remarks>
        /// There are four different responses for error
        /// 1) "code" : 400 ?? Bad Request, when accessing file to which user does not have download rights
        /// 2) "status": "error" ?? when accessing file with bad / expired oauth token or when accessing temporarily unavailable file
        /// 3) "error" : "authentication_required" ?? bad/expired oauth token OR "error" : "authentication_failed" - revoked rights
        /// 4) "code" : 401, expired oauth token - "title" : "Unauthorized", "message" : "Authentication required". 
        /// </remarks>
        bool CheckAndHandleErrorInResponse(string jsonStr, bool checkJsonStrForErrorCode, bool displayMessage);

        /// <summary>
        /// Checks if folder with specified id was removed or not.
        /// </summary>
        /// <remarks>
        /// If status of returned state equals True then test of connection was succeed and if result is True then we could
        /// say that folder was removed from the server.
        /// </remarks>
        Task<OperationState<bool>> IsFolderDeleted(string folderId);

        /// <summary>
        /// Checks if file with specified id was removed or not.
        /// </summary>
        /// <remarks>
        /// If status of returned state equals True then test of connection was succeed and if result is True then we could
        /// say that file was removed from the server.
        /// </remarks>
        Task<OperationState<bool>> IsFileDeleted(string fileId);

        /// <summary>
        /// Checks if folder with specified id is syncable or not.
        /// </summary>
        /// <remarks>
        /// If status of returned state equals True then test of connection was succeed and if result is True then we could
        /// say that folder is syncable.
        /// </remarks>
        Task<OperationState<bool>> IsFolderSyncable(string folderId);

        /// <summary>
        /// Gets file with the specified path for downloading, sends get metadata request.
        /// <para>filename is null if couldn't parse it</para>
        /// <para>mime type is "null" when web exception occurred</para>
        /// <para>size is -1 when couldn't receive it</para>
        /// <para>md5 is string.Empty when couldn't receive it</para>
        /// </summary>
        void Peek(RestRequestData data, out string fileName, out string mimeType, bool addRange = true);

        /// <summary>
        /// Downloads the specified file.
        /// </summary>
        string Download(RestRequestData data, string folderPath, bool overwriteExistingFile, out bool fileAlreadyExists);

        /// <summary>
        /// Uploads the specified file.
        /// </summary>
        UploadResult Upload(RestRequestData data, string filename, CancellationToken cancellationToken, bool showNotification = true);

        /// <summary>
        /// Sends the request and returns the raw response text.
        /// </summary>
        string EcRequestResponse(RestRequestData data);

        /// <summary>
        /// Invoke plus authenticate.
        /// </summary>
        byte[] InvokeApi(RestRequestData data);

        Task<int> GetFileParentId(int fileId);

        /// <summary>
        /// Uploads all files from the specified path to folder with the spevified Id.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        Task<UploadResult> UploadToFolder(string path, int folderId);

        // Used by SyncIt.
        /// <summary>
        /// Connects again (a ping) after the connection was lost.
        /// </summary>
        Task Connect();

        /// <summary>
        /// The profile as last read from the server or its saved copy.
        /// </summary>
        Profile Profile { get; }

        Task UpdateProfile(Profile profile, CommandSource commandSource);

        /// <summary>
        /// Revokes the access token on the server (log out).
        /// </summary>
        Task RevokeAsync();

        /// <summary>
        /// Shows the message for a sign-in error code.
        /// </summary>
        Task HandleErrorCodes(string errorCode);

        /// <summary>
        /// Cancels the requests in progress.
        /// </summary>
        void CancelPendingRequests();

        string IssuedRefreshToken { get; set; }
    }
}
