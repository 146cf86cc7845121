using Gallerel.EnterpriseApi;
using Gallerel.EnterpriseApi.Models;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.InternalInterfaces;
using Gallerel.Sync.V3Api.Model;
using Gallerel.Sync.V3Api.Parameters.files;
using Gallerel.Sync.V3Api.Parameters.folders;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Results;
using Gallerel.Sync.V3Api.Results.Results.Folders.Files;
using Gallerel.Utilities;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using HtmlAgilityPack;
using System.Linq;
using Gallerel.L10N.StringRepository;
using System.Threading;
using System.Threading.Tasks;
using User = Gallerel.Sync.Common.User;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider :  InternalInterfaces.IGallerelAPIv2, InternalInterfaces.IFolders, InternalInterfaces.IFiles
    {
        public async Task<OperationState<string>> MoveFile(int sourceFileId, int destinationFolderId)
        {
            OperationState<string> moveStatus = new OperationState<string>();
            Logger.WriteLine((Severity)Severity.Debug, string.Format("Moving file (id = {0}) on the server to the folder (id = {1})", sourceFileId, destinationFolderId));
            var builder = new System.UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
            var apiProvider = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);
            try
            {
                var response = await apiProvider.MoveFilesToFolderAsync(destinationFolderId, new int[] { sourceFileId });
                // Any error list counts as failure, even if data was also returned. moveStatus
                // stays with Success false.
                if (response.Errors != null)
                {
                    Logger.WriteLine((Severity)Severity.Error, string.Format("Error during moving file (id = {0}) on the server to the folder (id = {1})", sourceFileId, destinationFolderId));
                    HandleEapiError(response.Errors);
                    return moveStatus;
                }
                // A reply with no file entries leaves Success false without logging an error. On
                // success, State holds the id the server reports for the moved file, which callers
                // should use instead of sourceFileId.
                if (response.Data.Files != null && response.Data.Files.Count > 0)
                {
                    Logger.WriteLine((Severity)Severity.Debug, string.Format("File (id = {0}) moved on the server to the folder Id - {1}", sourceFileId, destinationFolderId));
                    moveStatus.State = response.Data.Files[0].Id.ToString();
                    moveStatus.Success = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("Error during moving file (id = {0}) on the server to the folder (id = {1})", sourceFileId, destinationFolderId));
            }

            return moveStatus;
        }

        public async Task<OperationState<string>> MoveFolder(int sourceFolderId, int destinationFolderId)
        {
            OperationState<string> moveStatus = new OperationState<string>();
            Logger.WriteLine((Severity)Severity.Debug, string.Format("Moving folder (id = {0}) on the server to the folder (id = {1})", sourceFolderId, destinationFolderId));

            try
            {
                var request = new Parameters.folders.move();
                request.objectId = sourceFolderId;
                request.parentId = destinationFolderId;

                var result = await ((InternalInterfaces.IFolders)this).Move(request);
                if (result.HasError())
                {
                    Logger.WriteLine((Severity)Severity.Error, string.Format("Error during moving folder (id = {0}) on the server to the folder (id = {1})", sourceFolderId, destinationFolderId));
                    return moveStatus;
                }

                // State is the folder id the server returns after the move, which callers should
                // store in place of sourceFolderId.
                moveStatus.State = result.payload.NewFolderId.ToString();
                moveStatus.Success = true;
             }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("Error during moving folder (id = {0}) on the server to the folder (id = {1})", sourceFolderId, destinationFolderId));
                return moveStatus;
            }
            // Logged only on the success path. Both failure paths return earlier.
            Logger.WriteLine((Severity)Severity.Debug, string.Format("Folder (id = {0}) moved on the server to the folder Id - {1}", sourceFolderId, destinationFolderId));
            return moveStatus;
        }

        public async Task<UploadFolderState<RevInfo>> CreateFolder(string name, string riPath, string parentId)
        {
            RevInfo revInfo = null;

            // An empty or null parent means the base directory, so callers can create top-level
            // folders without knowing its id.
            if (string.IsNullOrEmpty(parentId))
                parentId = _baseDirId;
            Logger.WriteLine((Severity)Severity.Heartbeat, "Create Folder: " + name);
            try
            {
                var builder = new System.UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var apiProvider = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);

                // parentId must parse as an int. A non-numeric id throws here, is logged by the
                // catch below, and the method reports Conflict.
                var parentResponse = await apiProvider.GetFolderAsync(int.Parse(parentId));
                if (parentResponse.Errors != null)
                {
                    HandleEapiError(parentResponse.Errors);
                    Logger.WriteLine((Severity)(Severity.Error), string.Format("Error Get folder info id={0}", parentId));
                }
                else
                {
                    // Only the configured base folder counts as root. The flag is passed to the
                    // server on creation and stored on the RevInfo.
                    bool isRootFolder = parentId == _baseDirId;
                    bool folderExists = false;
                    var response = await apiProvider.AddFolderAsync(int.Parse(parentId), name, isRootFolder);
                    // Only response.Errors can be set here, because parentResponse.Errors was
                    // already checked above. response.Errors.Errors is read without a null check,
                    // so this branch relies on the error wrapper always carrying a list.
                    if (response.Errors != null || parentResponse.Errors != null)
                    {
                        foreach (var error in response.Errors.Errors)
                        {
                            if (error.Code == "ERR_ENTITY_EXISTS")
                            {
                                folderExists = true;
                                break;
                            }
                        }
                        // The folder already exists on the server, so the parent's children are
                        // listed to find the one with the same name. A match that is syncable and
                        // not deleted leaves revInfo null. The method then returns Conflict, not a
                        // new RevInfo.
                        if (folderExists)
                        {
                            // This token source is never cancelled or disposed, so the listing
                            // call cannot be cancelled from outside.
                            CancellationTokenSource cts = new CancellationTokenSource();
                            var subFolderResponse = await GetSubFolder(parentId, cts.Token);
                            if (subFolderResponse != null)
                            {
                                Payload p;
                                using (subFolderResponse)
                                using (var responseStream = subFolderResponse.GetResponseStream())
                                {
                                    ListCallResult callResult = _v3Adapter.GetListCallResult(responseStream, out p);
                                    if (p != null)
                                    {
                                        HandleErrorInResponse(p);
                                        return new UploadFolderState<RevInfo> { SuccessCode = UploadFolderSuccessCode.Conflict, State = null };
                                    }

                                    foreach (var folder in callResult.Folders)
                                    {
                                        // Names are compared with ordinal, case-sensitive
                                        // equality. A server folder differing only in case is not
                                        // treated as the clash.
                                        if (folder.Value.name == name)
                                        {
                                            if (folder.Value.isSyncable && !folder.Value.isDeleted)
                                                break;
                                            else
                                            {
                                                Logger.WriteLine((Severity)Severity.Debug, "Local folder " + name + " is marked not syncable on server. Need to delete.");
                                                // An existing server folder with this name that is
                                                // not syncable, or is deleted, makes the caller
                                                // delete the local folder. This differs from
                                                // Conflict.
                                                return new UploadFolderState<RevInfo> { SuccessCode = UploadFolderSuccessCode.NotSyncable, State = null };
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            var error = HandleEapiError(response.Errors);
                            if (error != null)
                            {
                                if (error.Message != null)
                                    _showErrorMessage(string.Format(error.Message, name), true);
                            }
                            Logger.WriteLine((Severity)(Severity.Error), string.Format("Error adding folder {0}", name));
                        }
                    }
                    else if (response.Data != null && parentResponse.Data != null)
                    {
                        var ri = new RevInfo();
                        ri.FolderId = response.Data.Id.ToString();
                        ri.ParentId = response.Data.ParentId.ToString();
                        ri.IsFolder = true;
                        ri.IsRoot = isRootFolder;
                        ri.Path = riPath;
                        // A missing modified time falls back to DateTime.MinValue for all three
                        // timestamps, so create, modify and stamp always agree.
                        ri.CreateTime = response.Data.Modified ?? default(DateTime);
                        ri.ModifyTime = response.Data.Modified ?? default(DateTime);
                        ri.TimeStamp = response.Data.Modified ?? default(DateTime);
                        ri.ServerFolderName = response.Data.Name;
                        ri.FolderName = response.Data.Name;
                        ri.Creator = new User { UserId = response.Data.UserId, Email = response.Data.Creator.Email };
                        // Permissions come from the parent folder, not the new one, because the
                        // add response does not carry them here. The last role flag is always
                        // false.
                        ri.UserRole = new Sync.Common.Role(parentResponse.Data.RolePermissions.CanDelete, parentResponse.Data.RolePermissions.CanUpdate, parentResponse.Data.RolePermissions.CanCreate, parentResponse.Data.RolePermissions.CanRenameFolder, false);
                        ri.FileSystemId = IoUtils.GetOSFileSystemId(SyncConfig.GetFullPath(riPath), true);
                        revInfo = ri;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, string.Format("Error adding folder {0}", name));
            }

            // Any path that did not build a RevInfo ends here as Conflict, including server
            // errors, a caught exception and the existing-folder case. Only the not-syncable case
            // returns its own code.
            UploadFolderSuccessCode successCode = UploadFolderSuccessCode.NoError;
            if (revInfo == null)
                successCode = UploadFolderSuccessCode.Conflict;

            return new UploadFolderState<RevInfo>
            {
                SuccessCode = successCode,
                State = revInfo
            };
        }

        public async Task<DownloadResult> Download(RevInfo revInfo, string tempFilePath, CancellationToken cancellationToken, IProgress<int> progressProvider, bool checkMd5 = true)
        {
            try
            {
                // revInfo must not be null. A null value throws here and the method returns null
                // through the catch.
                Logger.WriteLine((Severity)Severity.Heartbeat, string.Format("Downloading '{0}' from server to file '{1}'", revInfo.FileName, tempFilePath));

                download parameters = new download()
                {
                    fileId = revInfo.FileId,
                    Path = tempFilePath,
                    Size = revInfo.Size,
                };
                
                var dataResult = await ((InternalInterfaces.IFiles)this).Download(parameters, cancellationToken, progressProvider, checkMd5);
                if (cancellationToken.IsCancellationRequested)
                {
                    // the operation was cancelled
                    if( dataResult != null && dataResult.HasError())
                    {
                        // API had error during cancel
                        return null;
                    }
                    // Cancellation is reported as a successful-looking result with empty path and
                    // checksum and the cancelled flag set. Callers tell it apart from a failure,
                    // which is always null.
                    return new DownloadResult(string.Empty, string.Empty, true);
                }

                if (dataResult != null)
                {
                    if (dataResult.payload != null)
                    {
                        if (!dataResult.HasError())
                        {
                            // When the check is skipped, the result carries an empty checksum, not
                            // a computed one.
                            string serverMd5 = string.Empty;
                            if (checkMd5)
                            {
                                // The checksum is computed from the downloaded local file, so it
                                // is what arrived, compared against the expected value held in
                                // revInfo. Any mismatch discards the result by returning null. The
                                // log line labels the two values the other way round.
                                serverMd5 = Cryptography.GetMd5(dataResult.payload.FullPath);
                                if (!serverMd5.Equals(revInfo.Md5Sum))
                                {
                                    Logger.WriteLine((Severity)(Severity.Warning), string.Format("Downloading '{0}' from server to file '{1}' FAILED: Server MD5 {2} Local MD5 {3} ", revInfo.FileName, tempFilePath, revInfo.Md5Sum, serverMd5));
                                    return null;
                                }
                            }

                            Logger.WriteLine((Severity)Severity.Heartbeat, string.Format("Downloading server file '{0}' to local file '{1}' was successful: ", revInfo.FileName, tempFilePath));
                            return new DownloadResult(dataResult.payload.FullPath, serverMd5, false);
                        }
                    }
                }

                Logger.WriteLine((Severity)(Severity.Debug), string.Format("Downloading server file '{0}' to local file '{1}' has FAILED: ", revInfo.FileName, tempFilePath));

            }
            catch (Exception e)
            {
                Logger.LogException(e, " Downloading file, FAILED: ");
            }

            return null;
        }

#if OLDER_COPY
        public async Task SendMessage(IMessage data)
        {
            // The send runs on a thread-pool thread with the provider-wide token, not a per-call
            // one. Cancelling that source stops every pending send, and exceptions from the worker
            // reach whoever awaits this method.
            await Task.Run(async () => await SendFileWorker(data, _cancellationTokenSource.Token));
        }
#endif

    }
}
