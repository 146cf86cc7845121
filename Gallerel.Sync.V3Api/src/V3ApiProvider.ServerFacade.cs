using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Gallerel.Sync.Common;
using Gallerel.Utilities.Network;
using File = System.IO.File;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Adapters;
using Gallerel.Utilities;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.InternalInterfaces;
using Gallerel.L10N.StringRepository;
using Gallerel.Sync.V3Api.PayloadObjects.Profile;
using Gallerel.EnterpriseApi;
using Gallerel.EnterpriseApi.Models;
using Gallerel.Sync.V3Api.PayloadObjects.Version;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider : IGallerelAPIv2, IFiles, IFolders
    {
        /// <summary>
        /// Confirms the wipe
        /// </summary>
        /// <param name="remoteWipeToken">The remote wipe token.</param>
        public void ConfirmWipe(string remoteWipeToken)
        {
            try
            {
                var requestUrl = GetMethodUrl("/rest/devices/me/actions/wipe");

                if (requestUrl != null)
                {
                    Logger.WriteLine(Severity.Trace, "Confirming Wipe to server");

                    var request = CreateAndSetUpHttpWebRequest(requestUrl, remoteWipeToken, "POST");

                    using (var stream = request.GetRequestStream())
                    {
                        var writer = new BinaryWriter(stream);
                        var encoding = new UTF8Encoding();
                        var requestBytes = encoding.GetBytes(string.Empty);
                        writer.Write(requestBytes);
                        writer.Close();
                    }

                    using (request.GetResponse())
                    {
                        Logger.WriteLine(Severity.Trace, "Wipe confirmed");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Confirming Wipe Exception: ");
            }
        }

#if OLDER_COPY
        /// <summary>
        /// Removes the file.
        /// </summary>
        /// <param name="folderId">The folder identifier.</param>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="fullFilePath">The full file path.</param>
        /// <returns></returns>
        public async Task<DeleteFailed> RemoveFile(string folderId, string fileId, string fullFilePath)
        {
            OperationState<bool> isFileDeleted;
            var result = new DeleteFailed(fullFilePath);

            try
            {
                var resource = string.Format(ApiMethods.FilesPathFormat, ApiMethods.FilesPath, fileId);
                var deleteFileResponse = await GetJsonWebResponse(RequestMethod.Delete, resource, string.Empty, _cancellationTokenSource).ConfigureAwait(false);
                if (deleteFileResponse != null)
                {
                    result = GetDeleteFailed(deleteFileResponse, fullFilePath);
                }
                else
                {
                    Logger.WriteLine(Severity.Trace, $"RemoveFile: Delete operation failed, file {fileId} delete failed");
                    result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);

                    // A bug in R15 (R14 & R13 might also affected) prevents deleting a File in a subdirectory
                    // of /My Folder. The deletion still succeeds, but the server replies with a 500 error.
                    // As a workaround we check here whether the file still exist, and if it doesn't, we also
                    // react as if the server replied with success.
                    try
                    {
                        isFileDeleted = await IsFileDeleted(fileId).ConfigureAwait(false);
                        if (isFileDeleted != null)
                        {
                            if (!isFileDeleted.Result)
                            {
                                // File exists
                                result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Server, $"File {fileId} not deleted");
                            }
                            else
                            {
                                // File is deleted
                                result = null;
                            }
                        }
                        else
                        {
                            Logger.WriteLine(Severity.Event, $"Verification of delete failed; file entity {fileId}");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e, $"Verification of delete failed; file entity {fileId}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (result != null) result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);
                Logger.LogException(ex, $"RemoveFile Exception: file {fileId}");
            }


            return result;
        }

        /// <summary>
        /// Removes the folder.
        /// </summary>
        /// <param name="folderId">The folder id.</param>
        /// <param name="fullPath">The full path.</param>
        /// <returns></returns>
        public async Task<DeleteFailed> RemoveFolder(string folderId, string fullPath)
        {
            OperationState<bool> isFolderDeleted;
            var result = new DeleteFailed(fullPath);
            try
            {
                var resource = string.Format(ApiMethods.DeleteDirectoryPathFormat, ApiMethods.DeleteDirectoryPath,
                    folderId);
                var response = await GetStreamResponse(RequestMethod.Delete, resource).ConfigureAwait(false);

                if (response != null)
                {
                    result = GetDeleteFailed(response, fullPath);
                }
                else
                {
                    Logger.WriteLine(Severity.Trace, $"RemoveFolder: Delete operation failed, folder {folderId} delete failed");
                    result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);

                    // A bug in R15 (R14 & R13 might also affected) prevents deleting a folder in a subdirectory
                    // of /My Folder. The deletion still succeeds, but the server replies with a 500 error.
                    // As a workaround we check here whether the folder still exist, and if it doesn't, we also
                    // react as if the server replied with success.
                    try
                    {
                        isFolderDeleted = await IsFolderDeleted(folderId).ConfigureAwait(false);
                        if (isFolderDeleted != null)
                        {
                            // The server replies with an empty list, when the folder was actually deleted
                            if (!isFolderDeleted.Result)
                            {
                                // Folder exists
                                result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Server, $"Folder {folderId} not deleted");
                            }
                            else
                            {
                                // Folder is deleted
                                result = null;
                            }
                        }
                        else
                        {
                            Logger.WriteLine(Severity.Event, $"Verification of delete failed; folder entity {folderId}");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e, $"Verification of delete failed; folder entity {folderId}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (result != null)
                    result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown, ex.Message);
                Logger.LogException(ex, $"Remove Folder (Id {folderId} Exception: ");
            }

            return result;
        }

        /// <summary>
        /// Renames the folder.
        /// </summary>
        /// <param name="newName">The new name.</param>
        /// <param name="folderId">The folder id.</param>
        /// <returns></returns>
        public async Task<bool> RenameFolder(string newName, string folderId)
        {
            var renamed = false;

            try
            {
                var body = $"{{ \"name\":\"{ApiHelper.QuoteString(newName)}\"  }}";
                var response = await GetJsonWebResponse(RequestMethod.Patch, $"{ApiMethods.FoldersPath}/{folderId}", body, _cancellationTokenSource).ConfigureAwait(false);

                if (response.Checked)
                {
                    renamed = true;
                }
                else
                {
                    await
                        Logger.WriteAsync(Severity.Trace,
                            $"Rename Folder failed. Folder {folderId}. {response.Error.Message}")
                            .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("Rename Folder Exception, id {0}, new name: {1} ", folderId, newName));
            }

            Logger.WriteLine(Severity.Trace, string.Format("Rename Folder request succeeded {0}.", folderId));
            return renamed;
        }

        /// <summary>
        /// Renames the file.
        /// </summary>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="newRiPath">The new ri path.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        public async Task<RenameFailed> RenameFile(string fileId, string newRiPath, CancellationToken cancellationToken)
        {
            var failed = new RenameFailed();

            try
            {
                var file = await GetFileByFileId(fileId).ConfigureAwait(false);

                if (file != null)
                {
                    var newFileName = newRiPath.Name();

                    failed = await RenameFileByApi(fileId, newFileName);
                }
                else
                {
                    failed.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);
                }
            }
            catch (Exception ex)
            {
                if (failed != null) failed.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown, ex.Message);
                Logger.LogException(ex, string.Format("Rename File - Id: {0}, Exception:", fileId));
            }

            return failed;
        }


        /// <summary>
        /// Uploads the file.
        /// </summary>
        /// <param name="folderId">The folder id.</param>
        /// <param name="path">The path.</param>
        /// <param name="fName">Name of the f.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="md5">The MD5.</param>
        /// <returns></returns>
        public async Task<OperationState<RevInfo>> UploadFile(string folderId, string path, string fName, CancellationToken cancellationToken, string md5 = "")
        {
            var result = new OperationState<RevInfo>();
            result.Result = null;
            result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);

            try
            {
                if (new FileInfo(path).Length > 120000000)
                {
                    Logger.WriteLine(Severity.Event, string.Format("File {0} large than 120 MB not uploaded", path));
                }
                else
                {
                    var sharpFileNames = await Upload(path, folderId, fName, cancellationToken).ConfigureAwait(false);
                    if (sharpFileNames != null)
                    {
                        result.Result = new RevInfo(sharpFileNames.FileId.ToString());
                        result.Error = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (result.Error != null) result.Error.Message = ex.Message;
                Logger.LogException(ex, "Upload File Exception:");
            }

            return result;
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="sourceFileId">The source file id.</param>
        /// <param name="destinationFolderId">The destination folder id.</param>
        /// <returns></returns>
        public async Task<OperationState<string>> MoveFile(int sourceFileId, int destinationFolderId)
        {
            var result = new OperationState<string>();
            result.Result = null;
            result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);

            try
            {
                var body = $"{{ \"parent_id\":{destinationFolderId}  }}";

                var path = string.Format(ApiMethods.FilesPathFormat, ApiMethods.FilesPath, sourceFileId);

                var response = await GetJsonWebResponse(RequestMethod.Patch, path, body, _cancellationTokenSource);
                if (response.Checked)
                {
                    result.Result = response.Payload;
                }
                else
                {
                    // A bug in R15 (R14 & R13 might also affected) prevents moving a file in a subdirectory
                    // of /My Folder. The move still succeeds, but the server replies with a 400 error and
                    // the message "Deleted by user" in the body.
                    // As a workaround we check here whether the file still exist at the old location, and if it
                    // doesn't, we also react as if the server replied with success.
                    var fileDeleted = false;
                    try
                    {
                        var isFileDeleted = await IsFileDeleted(sourceFileId.ToString()).ConfigureAwait(false);
                        if (isFileDeleted != null)
                        {
                            // The server replies with an empty list, when the file was actually moved
                            if (!isFileDeleted.Result)
                            {
                                // File exists; server error stands
                                result.Error = response.Error;
                            }
                            else
                            {
                                // File is moved; error gets ignored
                                fileDeleted = true;
                            }
                        }
                        else
                        {
                            Logger.WriteLine(Severity.Event, $"Verification of move failed; file entity {sourceFileId}");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e, $"Verification of move failed; file entity {sourceFileId}");
                    }

                    if (fileDeleted)
                    {
                        result.Result = null;
                        result.Error = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (result.Error != null) result.Error.Message = ex.Message;
                Logger.LogException(ex, $"EAPI Move File Exception: sourceFileId:{sourceFileId} destinationFolderId: {destinationFolderId}");
            }

            return result;
        }

        /// <summary>
        /// Moves the folder.
        /// </summary>
        /// <param name="sourceFolderId">The source folder id.</param>
        /// <param name="destinationFolderId">The destination folder id.</param>
        /// <returns></returns>
        public async Task<OperationState<string>> MoveFolder(int sourceFolderId, int destinationFolderId)
        {
            var result = new OperationState<string>();
            result.Result = null;
            result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);

            try
            {
                var body = $"{{ \"parent_id\":{destinationFolderId}  }}";

                var path = string.Format(ApiMethods.MoveFolderPathFormat, ApiMethods.FoldersPath, sourceFolderId);

                var response = await GetJsonWebResponse(RequestMethod.Patch, path, body, _cancellationTokenSource);

                if (response.Checked)
                {
                    Logger.WriteLine(Severity.Event, string.Format("Folder successfully moved. Source: {0} Destination: {1}", sourceFolderId, destinationFolderId));
                    result.Result = response.Payload;
                }
                else
                {
                    // A bug in R15 (R14 & R13 might also affected) prevents moving a folder in a subdirectory
                    // of /My Folder. The move still succeeds, but the server replies with a 400 error and
                    // the message "Deleted by user" in the body.
                    // As a workaround we check here whether the folder still exist at the old location, and if it
                    // doesn't, we also react as if the server replied with success.
                    var folderDeleted = false;
                    try
                    {
                        var isFolderDeleted = await IsFolderDeleted(sourceFolderId.ToString());
                        if (isFolderDeleted != null)
                        {
                            // The server replies with an empty list, when the folder was actually moved
                            if (!isFolderDeleted.Result)
                            {
                                // Folder exists; server errors stand
                                result.Error.Message = response.Error.Message;
                            }
                            else
                            {
                                // Folder is moved; error gets ignored
                                folderDeleted = true;
                            }
                        }
                        else
                        {
                            Logger.WriteLine(Severity.Event, $"Verification of move failed; folder entity {sourceFolderId}");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e, $"Verification of move failed; folder entity {sourceFolderId}");
                    }

                    if (folderDeleted)
                    {
                        result.Result = null;
                        result.Error = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (result.Error != null) result.Error.Message = ex.Message;
                Logger.LogException(ex, $"EAPI Move Folder Exception: sourceFolderId:{sourceFolderId} destinationFolderId: {destinationFolderId}");
            }

            return result;
        }
#endif
        public Task<DeleteFailed> RemoveFile(string folderId, string fileId, string fullFilePath) => DeleteFile(folderId, fileId, fullFilePath);

        public Task<DeleteFailed> RemoveFolder(string folderId, string fullPath) => DeleteFolder(folderId, fullPath);

        public Task<RenameFailed> RenameFile(string fileId, string newRiPath, CancellationToken cancellationToken) => RenameFile(fileId, newRiPath);

        public Task<OperationState<RevInfo>> UploadFile(string folderId, string path, string fName, CancellationToken cancellationToken, string md5 = "") => UploadFile(folderId, path, cancellationToken, md5);

        /// <summary>
        /// Updates the internet proxy.
        /// </summary>
        public void UpdateInternetProxy()
        {
            var internetProxy =
                new InternetProxy(SyncConfig,
                    Cryptography.UnprotectStringWithPrefix(SyncConfig.ProxyPassword,
                        exception => { Logger.LogException(exception, "Decryption with prefix Exception:"); })
                );

            ApiHelper.Proxy = internetProxy;
        }

        /// <summary>
        /// Gets the mail settings.- Used by the SendFileAsync
        /// </summary>
        /// <param name="getCached">if set to <c>true</c> [get cached].</param>
        /// <returns></returns>
        public IMailSettings GetMailSettings(bool getCached = false)
        {
            if (getCached)
            {
                if (_mailSettings != null)
                {
                    return _mailSettings;
                }
            }

            var data = GetProfileData();
            if (data != null)
            {
                _mailSettings = data.payload.app.mail;
            }
            return _mailSettings;
        }

        /// <summary>
        /// Gets the login URL.
        /// </summary>
        /// <returns></returns>
        public string GetLoginUrl()
        {
            string url;

            var request = new OAuthAuthorizeRequestData()
            {
                Host = SyncConfig.Auth,
                ClientId = _clientId,
                Scope = Scope,
                RedirectUri = GetMethodUrl("/oauth_callback.php"),
            };

            url = OAuthHelper.AuthorizeUrl(request);

            Logger.WriteLine(Severity.Trace, "Get Logon URL: " + url);

            return url;
        }


#if OLDER_COPY
        /// <summary>
        /// Uploads the folder.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="riPath">The ri path.</param>
        /// <param name="topFolder">if set to <c>true</c> [top folder].</param>
        /// <param name="parentId">The parent id.</param>
        /// <returns></returns>
        public async Task<UploadFolderState<RevInfo>> UploadFolder(string name, string riPath, bool topFolder, string parentId)
        {
            var result = new UploadFolderState<RevInfo>();
            result.Error = GetApiResponseError(ErrorPayload.ErrorCode.Unknown);

            try
            {
                if (topFolder)
                {
                    result.GivenName = riPath;
                    var nameSpaceFolder = await GetTopFolder();

                    if (nameSpaceFolder != null)
                    {
                        var parentFolder = await GetParentFolder(nameSpaceFolder.id.ToString(), riPath);
                        if (parentFolder != null)
                        {
                            result.Result = new RevInfo(parentFolder.id.ToString());
                            result.Error = null;
                        }
                        else
                        {
                            result.Result = null;
                        }
                    }
                    else
                    {
                        result.Result = null;
                    }
                }
                else
                {
                    Logger.WriteLine(Severity.Trace, $"Upload Folder {parentId} sub folder {name}");
                    var parentFolder = await GetParentFolder(parentId, riPath, true).ConfigureAwait(false);
                    if (parentFolder != null)
                    {
                        result.Result = new RevInfo(parentFolder.id.ToString());
                        result.Error = null;
                        Logger.WriteLine(Severity.Trace, $"Upload Folder {parentId} sub folder {name} - OK");
                    }
                    else
                    {
                        Logger.WriteLine(Severity.Trace, $"Upload Folder {parentId} sub folder {name} - FAILED");
                        result.Result = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("Upload Folder Exception {0} parentId: {1}", riPath, parentId));
            }

            return result;
        }

        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="revInfo">The rev information.</param>
        /// <param name="tempFilePath">The temporary file path.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="progressProvider">The progress provider.</param>
        /// <param name="checkMd5">If set to true, md5 sum  is sent in the header.</param>
        /// <returns></returns>
        public async Task<DownloadResult> DownloadFile(RevInfo revInfo, string tempFilePath, CancellationToken cancellationToken, IProgress<int> progressProvider, bool checkMd5)
        {
            var downloadResult = new DownloadResult();
            var result = await Download(revInfo, tempFilePath, cancellationToken, progressProvider,checkMd5);

            downloadResult.ChecksumRetry = false;
            downloadResult.ChecksumProcessed = true;
            downloadResult.IsOk = result.Result;
            if (result.Error == null)
            {
                downloadResult.Failed = null;
            }
            else
            {
                if (result.Error.Code == ErrorPayload.ErrorCode.Checksum.ToString())
                {
                    downloadResult.ChecksumProcessed = false;
                    downloadResult.ChecksumRetry = true;
                }
                else
                {
                    downloadResult.Failed = result.Error;
                }

            }

            return downloadResult;
        }
#endif
        public Task<UploadFolderState<RevInfo>> UploadFolder(string name, string riPath, bool topFolder, string parentId) => CreateFolder(name, riPath, topFolder ? null : parentId);

        public Task<DownloadResult> DownloadFile(RevInfo revInfo, string tempFilePath, CancellationToken cancellationToken, IProgress<int> progressProvider, bool checkMd5) => Download(revInfo, tempFilePath, cancellationToken, progressProvider, checkMd5);


        /// <summary>
        /// Sends the file asynchronous.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public async Task SendFileAsync(IMessage data)
        {
            await SendFile(data);
        }

        /// <summary>
        /// Gets the account profile.
        /// </summary>
        /// <returns></returns>
        public Profile GetAccountProfile()
        {
            Profile accountProfile;

            // Only Get the profile data from the server when we are online
            if (ConnectionStatus != ConnectivityStatus.Online)
            {
                // Load from local saved profile, offline mode
                _profileData = LoadProfileData();
                accountProfile = _profileData == null ? null : _v3Adapter.ToProfile(_profileData);
            }
            else
            {
                // Get profile From server
                _profileData = GetProfileData();
                accountProfile = _v3Adapter.ToProfile(_profileData);

                // Save for later offline usage
                if (_profileData != null)
                {
                    SaveProfileData(_profileData);
                }
            }

            return accountProfile;
        }

        /// <summary>
        /// Deletes the local stored profile data
        /// </summary>
        public void ClearProfileData()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(ProfileConfigPath) && File.Exists(ProfileConfigPath))
                {
                    File.Delete(ProfileConfigPath);
                    ProfileConfigPath = string.Empty;
                    _profileData = null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Empty);
            }
        }

        /// <summary>
        /// Gets the client version.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <returns></returns>
        public CurrentVersion GetClientVersion(string version)
        {
            CurrentVersionData currentVersion = null;

            try
            {
                using (var response = GetClientVersionResponse(version))
                {
                    if (response != null)
                    {
                        var dataStream = response.GetResponseStream();

                        if (dataStream != null)
                        {
                            using (var reader = new StreamReader(dataStream))
                            {
                                var serverResponse = reader.ReadToEnd();
                                Logger.WriteLine(Severity.Verbose, "GetClientVersion: string returned from url: " + serverResponse);

                                if (CheckAndHandleErrorInResponse(serverResponse, false))
                                {
                                    return null;
                                }

                                currentVersion = JsonConvert.DeserializeObject<CurrentVersionData>(serverResponse, JsonHelper.Settings);
                                reader.Close();
                            }
                        }

                        dataStream?.Close();
                        response.Close();
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch
            {
                return null;
            }

            return _v3Adapter.ToCurrentVersion(currentVersion);
        }


#if OLDER_COPY
        /// <summary>
        /// Gets the file information.
        /// </summary>
        /// <param name="folder">The parent folder.</param>
        /// <param name="fileId">The file identifier.</param>
        /// <returns></returns>
        public async Task<RevInfo> GetFileInfo(string folder, string fileId)
        {
            RevInfo revInfo = null;

            var file = await GetFileByFileId(fileId);
            if (file != null)
            {
                revInfo = new RevInfo(fileId);
                revInfo.FileOpenInfo.ClientModified = file.ClientModified;
                revInfo.Metadata.Md5 = file.Md5;
                revInfo.FileOpenInfo.FileCreateTime = file.CreatedOn;
                revInfo.FileOpenInfo.FileDeleteTime = file.DeletedOn;
                revInfo.FileOpenInfo.CreatedBy = file.CreatedBy;
                revInfo.Metadata.Size = file.Size;
                revInfo.Version = file.Version;
            }

            return revInfo;
        }

        /// <summary>
        /// Pings the server.
        /// </summary>
        public async Task Ping()
        {
            if (_pingCallsSuspended)
            {
                return;
            }

            var endpoint = SyncConfig.Auth;
            var connectionStatus = ConnectionStatus;

            try
            {
                HttpWebResponse response;

                if (SyncConfig.ValidateAllCertificates)
                {
                    response = await WebRequest.GetResponseAsync(endpoint) as HttpWebResponse;
                }
                else
                {
                    response = await WebRequest.GetResponseAsyncIgnoreSsl(endpoint) as HttpWebResponse;
                }

                if (response != null)
                {
                    OnConnectivityStatusChanged(ConnectivityStatus.Online);
                    response.Close();
                    return;
                }

                if (connectionStatus == ConnectivityStatus.Offline)
                {
                    try
                    {
                        var m = await GetJsonWebResponse(RequestMethod.Get, ApiMethods.PingStatusPath, null, null).ConfigureAwait(false);
                        if (m.Checked)
                        {
                            Logger.WriteLine(Severity.Trace, "Ping to Seos API - OK");
                            OnConnectivityStatusChanged(ConnectivityStatus.Online);
                            return;
                        }

                        Logger.WriteLine(Severity.Trace, $"Ping to Seos API - Failed {m.Error.Code} {m.Error.Message}");
                        OnConnectivityStatusChanged(ConnectivityStatus.Offline);
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e, "Exception pinging SEOS API:");
                        OnConnectivityStatusChanged(ConnectivityStatus.Offline);
                    }

                    //The previous connection check may have failed due to network issues like DNS,
                    //so we retry.
                    try
                    {
                        if (SyncConfig.ValidateAllCertificates)
                        {
                            response = await WebRequest.GetResponseAsync(endpoint) as HttpWebResponse;
                        }
                        else
                        {
                            response = await WebRequest.GetResponseAsyncIgnoreSsl(endpoint) as HttpWebResponse;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(Severity.Exception, "Sync Offline: GetResponseAsyncIgnoreSsl Exception : ");
                        Logger.Write(ex);
                        OnConnectivityStatusChanged(ConnectivityStatus.Offline);
                        return;
                    }

                    if (response != null)
                    {
                        if ((response.StatusCode == HttpStatusCode.Found) ||
                            (response.StatusCode == HttpStatusCode.OK))
                        {
                            OnConnectivityStatusChanged(ConnectivityStatus.Online);
                            response.Close();
                            return;
                        }

                        Logger.WriteLine(Severity.Trace,
                            $"GetBogusResponse 3: Ping checkFlagged StatusCode: {response.StatusCode}");
                        response.Close();
                        OnConnectivityStatusChanged(ConnectivityStatus.Offline);
                        return;
                    }

                    OnConnectivityStatusChanged(ConnectivityStatus.Offline);
                    return;
                }

                OnConnectivityStatusChanged(ConnectivityStatus.Offline);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Severity.Exception, string.Format("Ping failed for endpoint '{0}': {1}", endpoint, ex.Message));
                OnConnectivityStatusChanged(ConnectivityStatus.Offline);
            }
            return;
        }
#endif
        public Task<RevInfo> GetFileInfo(string folder, string fileId) => GetFileInfo(fileId);

        /// <summary>
        /// Suspend Ping Calls
        /// </summary>
        public void SuspendPingCalls()
        {
            _pingCallsSuspended = true;
        }

        /// <summary>
        /// Resume Ping Calls
        /// </summary>
        public void ResumePingCalls()
        {
            _pingCallsSuspended = false;
        }

#if OLDER_COPY
        /// <summary>
        /// Determines whether [is folder deleted] [the specified folder entity identifier].
        /// </summary>
        /// <param name="folderId">The folder id.</param>
        /// <returns></returns>
        public async Task<OperationState<bool>> IsFolderDeleted(string folderId)
        {
            var messageResponse = await GetJsonWebResponse(RequestMethod.Get, ApiMethods.FoldersPath, String.Empty, _cancellationTokenSource).ConfigureAwait(false);

            if (messageResponse.Checked)
            {
                var folderEntity = JsonConvert.DeserializeObject<v3ResultEntity>(messageResponse.Payload, JsonHelper.Settings);
                var folderFound = folderEntity.resultset.FirstOrDefault(p => p.id.ToString() == folderId);

                return new OperationState<bool>(folderFound == null);
            }

            return new OperationState<bool>(messageResponse.Error);
        }

        /// <summary>
        /// Determines whether [is file deleted] [the specified file identifier].
        /// </summary>
        /// <param name="fileId">The file identifier.</param>
        /// <returns></returns>
        public async Task<OperationState<bool>> IsFileDeleted(string fileId)
        {
            string resource;
            if (string.IsNullOrWhiteSpace(fileId))
            {
                resource = $"{ApiMethods.FilesPath}";
            }
            else
            {
                resource = $"{ApiMethods.FilesPath}?filter=id.eq:{fileId}";
            }
            var messageResponse = await GetJsonWebResponse(RequestMethod.Get, resource, String.Empty, _cancellationTokenSource).ConfigureAwait(false);

            if (messageResponse.Checked)
            {
                var fileEntity = JsonConvert.DeserializeObject<v3ResultEntity>(messageResponse.Payload, JsonHelper.Settings);
                // FileId is not an int since the Library folders have "string ids"
                var fileFound = fileEntity.resultset.FirstOrDefault(p => p.id.ToString() == fileId);

                return new OperationState<bool>(fileFound == null);
            }
            else
            {
                return new OperationState<bool>(messageResponse.Error);
            }

        }

        /// <summary>
        /// Determines whether [is folder syncable] [the specified folder identifier].
        /// </summary>
        /// <param name="folderId">The folder identifier.</param>
        /// <returns></returns>
        public async Task<OperationState<bool>> IsFolderSyncable(string folderId)
        {
            try
            {
                var path = string.Format(ApiMethods.IsFolderSyncablePathFormat, ApiMethods.IsFolderSyncablePath,
                    folderId);
                var response = await GetJsonWebResponse(RequestMethod.Get, path, String.Empty, null).ConfigureAwait(false);

                if (response.Checked)
                {
                    var folderEntity = JsonConvert.DeserializeObject<v3ResultEntity>(response.Payload, JsonHelper.Settings);
                    var isSyncable = folderEntity.resultset.FirstOrDefault();
                    return new OperationState<bool>((isSyncable as SyncableFolderEntity)?.sync_settings_on == true);
                }
                else
                {
                    return new OperationState<bool>(response.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "IsFolderSyncable Exception:");
                return new OperationState<bool>(GetApiResponseError(ErrorPayload.ErrorCode.Unknown, (string.Format("IsFolderSyncable Exception: {0}", ex.Message))));
            }
        }
#endif
        public Task<OperationState<bool>> IsFolderDeleted(string folderId) => IsDeletedFolder(folderId);

        public Task<OperationState<bool>> IsFileDeleted(string fileId) => IsDeletedFile(fileId);

        public Task<OperationState<bool>> IsFolderSyncable(string folderId) => IsBuzzFolder(folderId);

        #region Callback Methods

        /// <summary>
        /// Called when [connectivity status changed].
        /// </summary>
        /// <param name="connectivityStatus">The connectivity status.</param>
        private void OnConnectivityStatusChanged(ConnectivityStatus connectivityStatus)
        {
            try
            {
                ProcessConnectivityStatus(connectivityStatus);
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Severity.Trace, $"Ping: {ex.Message}");
                if (ex is ProxyAuthException)
                {
                    ConnectionStatus = ConnectivityStatus.ProxyAuthFailed;
                }
            }
        }

        /// <summary>
        /// Called when [authentication changed].
        /// </summary>
        /// <param name="obj">The object.</param>
        private async void OnSyncConfigAuthChanged(string obj)
        {
            // Clears the access token so that we authenticate again when the server changes
            await ClearAccessToken();
        }


        #endregion

        /// <summary>
        /// Loads the cached profile from the local store
        /// </summary>
        private ProfileData LoadProfileData()
        {
            ProfileData data = null;

            if (string.IsNullOrWhiteSpace(ProfileConfigPath))
            {
                Logger.WriteLine(Severity.Warning, "LoadProfileData. ProfileConfigPath is empty");
                return null;
            }

            if (File.Exists(ProfileConfigPath))
            {
                try
                {
                    using (Stream stream = new FileStream(ProfileConfigPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read))
                    using (var reader = new StreamReader(stream))
                    {
                        data = JsonConvert.DeserializeObject<ProfileData>(reader.ReadToEnd(), JsonHelper.Settings);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex,
                        $"Loading of the '{ProfileConfigPath}' profile config file failed.");
                }
            }

            return data;
        }

        /// <summary>
        /// Saves the specified syncData Object to file
        /// </summary>
        private void SaveProfileData(ProfileData profileData)
        {
            if (string.IsNullOrWhiteSpace(ProfileConfigPath))
            {
                Logger.WriteLine(Severity.Verbose, "SaveProfileData. ProfileConfigPath is empty");
                return;
            }

            try
            {
                Logger.WriteLine(Severity.Verbose,
                    $"Saving FolderToSync file '{ProfileConfigPath}'");

                using (Stream stream = new FileStream(ProfileConfigPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(JsonConvert.SerializeObject(profileData, JsonHelper.Settings));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "");
            }
        }

        /// <summary>
        /// Gets the account profile.
        /// </summary>
        /// <returns></returns>
        private ProfileData GetProfileData()
        {
            ProfileData profileData = null;
            Logger.WriteLine(Severity.Verbose, "GetProfileData");

            using (var response = GetAccountProfileResponse())
            {
                if (response != null)
                {
                    try
                    {
                        using (var dataStream = response.GetResponseStream())
                        {
                            if (dataStream != null)
                            {
                                using (var reader = new StreamReader(dataStream))
                                {
                                    var serverResponse = reader.ReadToEnd();

                                    Logger.WriteLine(Severity.Verbose, "GetAccountProfile: string returned from url: " + serverResponse);

                                    if (CheckAndHandleErrorInResponse(serverResponse, false))
                                    {
                                        return null;
                                    }

                                    profileData = JsonConvert.DeserializeObject<ProfileData>(serverResponse, JsonHelper.Settings);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, string.Empty);

                        return null;
                    }
                }
            }

            return profileData;
        }

        /// <summary>
        /// Loggings the callback.
        /// </summary>
        /// <param name="severity">The severity.</param>
        /// <param name="data">The data.</param>
        private void LoggingCallback(Severity severity, object data)
        {
            switch (severity)
            {
                case Severity.Exception:
                    var exception = data as Exception;
                    if (exception != null)
                    {
                        Logger.LogException(exception, string.Empty);
                    }
                    else
                    {
                        Logger.WriteLine(Severity.Exception, data.ToString());
                    }
                    break;

                default:
                    Logger.WriteLine(severity, data.ToString());
                    break;
            }
        }

        /// <summary>
        /// Builds the method URL.
        /// </summary>
        /// <param name="methodPath">The method path.</param>
        /// <returns></returns>
        private string GetMethodUrl(string methodPath)
        {
            return ApiHelper.GetMethodUrl(SyncConfig.Auth, methodPath, LoggingCallback);
        }

        /// <summary>
        /// Gets the account profile response.
        /// </summary>
        /// <returns></returns>
        private HttpWebResponse GetAccountProfileResponse()
        {
            HttpWebResponse response = null;

            var requestUrl = GetMethodUrl("/seos/v3/acfs/account/getProfile");

            if (requestUrl == null)
            {
                return null;
            }

            try
            {
                var request = CreateAndSetUpHttpWebRequest(requestUrl, "", "POST", null, _cancellationTokenSource);
                var sb = new StringBuilder();
                sb.AppendFormat("access_token={0}&get_sync_settings={1}&upload_locs={2}", AccessToken, "1", "1");

                using (var stream = request.GetRequestStream())
                {
                    var writer = new BinaryWriter(stream);
                    var encoding = new UTF8Encoding();
                    var requestBytes = encoding.GetBytes(sb.ToString());
                    writer.Write(requestBytes);
                    Logger.WriteLine(Severity.Trace, "Account profile received.");
                    writer.Close();
                }

                response = request.GetResponse() as HttpWebResponse;
            }
            catch (WebException webException)
            {
                HandleWebException(webException);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Empty);
            }
            return response;
        }

        /// <summary>
        /// Creates and set up HTTP web request.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="remoteWipeToken">The remote wipe token.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeoutMs">The timeout ms.</param>
        /// <param name="cancelationToken"> </param>
        /// <returns></returns>
        private HttpWebRequest CreateAndSetUpHttpWebRequest(
            string url,
            string remoteWipeToken="",
            string method = "POST",
            int? timeoutMs = null,
            CancellationTokenSource cancelationToken = null
            )
        {
            var reqestData = new CreateRequestData()
            {
                Url = url,
                Method = method,
                LoggingCallback = LoggingCallback,
                Proxy = ApiHelper.Proxy
            };

            var webRequest = ApiHelper.CreateRequest(reqestData,cancelationToken);

            if (webRequest == null)
            {
                return null;
            }

            if (SyncConfig.Timeout != 0)
            {
                webRequest.Timeout = SyncConfig.Timeout;
            }

            if(timeoutMs!=null)
            {
                webRequest.Timeout = timeoutMs.Value;
            }


            if (SyncConfig.ReadWriteTimeout != 0)
            {
                webRequest.ReadWriteTimeout = SyncConfig.ReadWriteTimeout;
            }

            if(!String.IsNullOrWhiteSpace(remoteWipeToken))
            {
                webRequest.Method = "PATCH";
                webRequest.Headers.Add("Authorization", $"Bearer {remoteWipeToken}");

            }

            return webRequest;
        }

        /// <summary>
        /// Handles the web exception.
        /// </summary>
        /// <param name="webException">The web exception.</param>
        /// <param name="showMessage">if set to <c>true</c> [show message].</param>
        private void HandleWebException(WebException webException, bool showMessage = false)
        {
            if (webException == null)
            {
                return;
            }

            if (ConnectionStatus == ConnectivityStatus.Offline
             || ConnectionStatus == ConnectivityStatus.ProxyAuthFailed)
            {
                Logger.WriteLine(Severity.Trace, $"WebException handled: connection lost");
                return;
            }

            try
            {
                var errorPayload = GetErrorPayloadFromWebException(webException);
                if (errorPayload != null)
                {
                    var errorMessage = LocalizedStrings.GetServerMessage(errorPayload.code, errorPayload.method, errorPayload.msg, errorPayload.remote_wipe_users);
                    LogError(errorMessage);

                    if (showMessage)
                    {
                        DisplayMessage(errorMessage, false);
                    }
                    CheckIfSignOutNeeded(errorPayload, webException);
                }
                else
                {
                    Logger.LogException(webException, string.Empty);
                }
            }
            catch(Exception ex)
            {
                Logger.LogException(ex, string.Empty);
            }
        }

        /// <summary>
        /// Handles the EAPI error.
        /// </summary>
        /// <param name="errorList">The error list.</param>
        /// <returns></returns>
        internal Error HandleEapiError(ErrorList errorList)
        {
            Error error = null;

            if (errorList.Errors != null)
            {
                foreach (var err in errorList.Errors)
                {
                    if (err == null) continue;
                    error = err;


                    if (!string.IsNullOrWhiteSpace(err.RemoteWipeToken) &&
                        err.RemoteWipeUsers != null
                        && _profileData != null
                        && err.RemoteWipeUsers.Contains(_profileData.payload.user.name))
                    {
                        Logger.WriteLine(Severity.Trace, "Remote wipe received from the server");
                        WipeAction(err.RemoteWipeToken);
                    }
                    else if (err.Code == "ERR_ENTITY_EXISTS")
                    {
                        error.Message = L10N.StringRepository.Resources.ServerErrorsEAPI.ServerErrorsEAPIResource.EntityAlreadyExists;
                    }

                }
            }

            return error;
        }

        /// <summary>
        /// Checks if sign out needed.
        /// </summary>
        /// <param name="serverError">The server error.</param>
        /// <param name="webException">The web exception.</param>
        private void CheckIfSignOutNeeded(ErrorPayload serverError, WebException webException)
        {
            if (serverError.code == (int)ErrorPayload.ErrorCode.Authorization)
            {
                if ((serverError.remote_wipe_users != null && serverError.remote_wipe_users.Length > 0))
                {
                    Logger.WriteLine(Severity.Trace, "Remote wipe received from the server");
                    WipeAction(serverError.remote_wipe_token);
                }
                else
                {
                    Logger.WriteLine(Severity.Trace, "SignOut Needed -Invalid Access Token");
                    lock (this)
                    {
                        if (!string.IsNullOrWhiteSpace(AccessToken) && AuthState == Common.AuthorizationState.Complete)
                        {
                            InvalidAccess();
                        }
                    }
                }
            }
            else if (serverError.code == (int)ErrorPayload.ErrorCode.LicenseExpired)
            {
                Logger.WriteLine(Severity.Trace, "SignOut Needed - License Expired");
                lock (this)
                {
                    if (!string.IsNullOrWhiteSpace(AccessToken) && AuthState == Common.AuthorizationState.Complete)
                    {
                        InvalidAccess();
                    }
                }
            }
            else if (webException != null)
            {
                switch (webException.Status)
                {
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        Logger.WriteLine(Severity.Trace, $"SignOut Needed - WebException Status {webException.Status}");
                        InvalidAccess();
                        break;
                }
            }
        }

#if OLDER_COPY
        /// <summary>
        /// Gets the sub folder.
        /// </summary>
        /// <param name="parentfolder">The parentfolder.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private async Task<HttpWebResponse> GetSubFolder(string parentfolder, CancellationToken cancellationToken)
        {
            HttpWebResponse response = null;

            try
            {
                var requestFolder = parentfolder;
                if (requestFolder != CommonConstants.SyncFolderRootId.ToString())
                {
                    // Append id to /folders/[n]/
                    requestFolder += $"/{CommonConstants.SyncFolderRootId}";
                }
                else
                {
                    requestFolder = CommonConstants.SyncFolderRootId.ToString();
                }

                Logger.WriteLine(Severity.Verbose, $"GetSubFolder: requestFolder {requestFolder}");
                var resource = $"{ApiMethods.FoldersPath}/{requestFolder}";

                response = (HttpWebResponse)await GetWebResponse(RequestMethod.Get, resource, true, false, cancellationToken).ConfigureAwait(false);
                Logger.WriteLine(Severity.Verbose, $"GetSubFolder: response {response.StatusCode} ");
            }
            catch (WebException webException)
            {
                HandleWebException(webException);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "");
            }

            return response;
        }

        /// <summary>
        /// Gets the folders and files list response.
        /// </summary>
        /// <param name="allSubfoldersAndFiles">if set to <c>true</c> [all subfolders and files].</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private async Task<HttpWebResponse> GetFoldersAndFilesListResponse(bool allSubfoldersAndFiles, CancellationToken cancellationToken)
        {
            HttpWebResponse response = null;

            try
            {
                var requestFolder = allSubfoldersAndFiles ? CommonConstants.SyncFolderRootId.ToString() : ApiMethods.RootString;

                var resource = $"{ApiMethods.FoldersPath}/{requestFolder}";
                response = (HttpWebResponse)await GetWebResponse(RequestMethod.Get, resource);
            }
            catch (WebException webException)
            {
                HandleWebException(webException);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, String.Empty);
            }

            return response;
        }
#endif
        private Task<HttpWebResponse> GetSubFolder(string parentfolder, CancellationToken cancellationToken) => RetrieveAllFoldersAndFilesAsync(parentfolder, cancellationToken);

        private Task<HttpWebResponse> GetFoldersAndFilesListResponse(bool allSubfoldersAndFiles, CancellationToken cancellationToken) => RetrieveFolderAndFilesAsync(allSubfoldersAndFiles, cancellationToken);
    }
}
