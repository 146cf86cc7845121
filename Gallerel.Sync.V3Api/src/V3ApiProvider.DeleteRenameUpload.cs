/*
 * Runs the sync provider's server-side delete, rename and upload operations, plus a lookup of the
 * user's base and sync directory ids. Each method builds its own EnterpriseApiProvider from the
 * HTTPS form of SyncConfig.Auth, the shared proxy, the access token and the logger. It makes one
 * API call, or two for uploads, and checks the response's Errors before reading Data. API errors
 * go to HandleEapiError, WebExceptions go to HandleWebException and are logged, and other
 * exceptions are only logged. Failures come back as return values, not thrown exceptions.
 */
using Gallerel.EnterpriseApi;
using Gallerel.EnterpriseApi.Models;
using Gallerel.EnterpriseApi.Models.Enums;
using Gallerel.Sync.Common;
using Gallerel.Sync.V3Api.InternalInterfaces;
using Gallerel.Utilities;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.ServerAccessUtilities;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider : IGallerelAPIv2, IFolders, IFiles
    {
        /// <summary>
        /// Item1 is the base directory id and Item2 the sync directory id, both read from the
        /// current user record. The result is null on an API error or any exception, so callers
        /// must check for null before reading the tuple.
        /// </summary>
        private async Task<Tuple<string, string>> GetSyncDIRId()
        {
            try
            {
                // The base address is just the Auth host with the HTTPS scheme and no path; every
                // method in this class builds it the same way.
                var builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var client = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);
                var userResponse = await client.GetCurrentUserAsync();
                if (userResponse.Errors != null)
                {
                    Logger.WriteLine(Severity.ERROR, "GetBaseDirId error!");
                    HandleEapiError(userResponse.Errors);
                    return null;
                }

                // BasedirId is converted with ToString while SyncdirId is passed through as it is.
                return new Tuple<string, string>(userResponse.Data.BasedirId.ToString(), userResponse.Data.SyncdirId);
            }
            catch (WebException webEx)
            {
                HandleWebException(webEx);
                Logger.LogException(webEx);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return null;
        }


        /// <summary>
        /// A null result means the delete succeeded. folderId is only written to the log. A
        /// non-null result with its fields filled means HandleEapiError returned an error object.
        /// An empty object means the call threw, or that HandleEapiError returned null.
        /// </summary>
        public async Task<DeleteFailed> DeleteFile(string folderId, string fileId, string fullFilePath)
        {
            DeleteFailed deleteFileFailed = null;
            Logger.WriteLine(Severity.DEBUG, $"Deleting file '{fullFilePath}' on the server. folderId - {folderId} fileId - {fileId}");

            try
            {
                var builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var client = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);

                // int.Parse throws on a non-numeric or out-of-range id. The general catch takes
                // that exception, so the caller gets an empty DeleteFailed and no request is sent.
                var deleteResponse = await client.DeleteFileAsync(int.Parse(fileId));

                if (deleteResponse.Errors != null)
                {
                    deleteFileFailed = new DeleteFailed();
                    Logger.WriteLine(Severity.ERROR, $"Deleting file error: {fullFilePath}");
                    var error = HandleEapiError(deleteResponse.Errors);
                    if (error != null)
                    {
                        deleteFileFailed.EAPIError = error.Code;
                        deleteFileFailed.FileId = fileId;
                        deleteFileFailed.Path = fullFilePath;
                        // A null FolderId marks this as a file failure; DeleteFolder does the
                        // reverse and nulls FileId.
                        deleteFileFailed.FolderId = null;
                    }
                }
            }
            catch (WebException webEx)
            {
                HandleWebException(webEx);
                Logger.LogException(webEx);
                deleteFileFailed = new DeleteFailed();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                deleteFileFailed = new DeleteFailed();
            }

            return deleteFileFailed;
        }

        /// <summary>
        /// Follows the same contract as DeleteFile: null on success and a DeleteFailed otherwise.
        /// Only the API-error branch fills in the path and folder id.
        /// </summary>
        public async Task<DeleteFailed> DeleteFolder(string folderId, string fullPath)
        {
            DeleteFailed deleteFolderFailed = null;
            Logger.WriteLine(Severity.FOLDER_OPS, $"Deleting folder '{fullPath}' on the server. folderId - {folderId}");

            try
            {
                var builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var client = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);
                var deleteResponse = await client.DeleteFolderAsync(int.Parse(folderId));

                if (deleteResponse.Errors != null)
                {
                    deleteFolderFailed = new DeleteFailed();
                    Logger.WriteLine(Severity.ERROR, $"Error removing folder ID - '{folderId}' Path - '{fullPath}'");
                    var error = HandleEapiError(deleteResponse.Errors);
                    if (error != null)
                    {
                        deleteFolderFailed.EAPIError = error.Code;
                        deleteFolderFailed.Path = fullPath;
                        deleteFolderFailed.FolderId = folderId;
                        deleteFolderFailed.FileId = null;
                    }
                }
            }
            catch (WebException webEx)
            {
                HandleWebException(webEx);
                Logger.LogException(webEx, $" error removing folder ID - '{folderId}' Path - '{fullPath}' :");
                deleteFolderFailed = new DeleteFailed();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, $" error removing folder ID - '{folderId}' Path - '{fullPath}' :");
                deleteFolderFailed = new DeleteFailed();
            }


            return deleteFolderFailed;
        }


        /// <summary>
        /// Returns true only when the rename call finishes with no errors. There is no separate
        /// WebException branch here, so network failures are logged by the general catch without
        /// going through HandleWebException.
        /// </summary>
        public async Task<bool> RenameFolder(string newName, string folderId)
        {
            Logger.WriteLine(Severity.FOLDER_OPS, $"Renaming folder '{newName}' on the server. folderId - {folderId}");

            try
            {
                var builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var client = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);
                var renameResponse = await client.RenameFolderAsync(int.Parse(folderId), newName);
                if (renameResponse.Errors != null)
                {
                    HandleEapiError(renameResponse.Errors);
                    Logger.WriteLine(Severity.ERROR, $"Error renaming folder with id={folderId} to new name '{newName}'");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, $" error renaming folder {folderId} :");
                return false;
            }

            return true;
        }

        /// <summary>
        /// newRiPath is resolved to a local path, and only its final segment is sent to the server.
        /// For example, a path ending in "docs/a/report.txt" sends "report.txt", so the file's
        /// server name changes but its parent folder does not. A null result means success.
        /// </summary>
        public async Task<RenameFailed> RenameFile(string fileId, string newRiPath)
        {
            RenameFailed renameFailed = null;
            Logger.WriteLine(Severity.FOLDER_OPS, $"Renaming file to '{newRiPath}' on the server. fileId - {fileId}");

            try
            {
                var newFilePath = SyncConfig.GetFullPath(newRiPath);
                var fileInfo = new FileInfo(newFilePath);
                // If the local file is missing, the resulting FileNotFoundException is caught
                // below. The caller then gets an empty RenameFailed and no request is made.
                if (!fileInfo.Exists)
                    throw new FileNotFoundException(newFilePath);

                var builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var client = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);

                var renameResponse = await client.RenameFileAsync(int.Parse(fileId), fileInfo.Name);

                if (renameResponse.Errors != null)
                {
                    renameFailed = new RenameFailed();
                    Logger.WriteLine(Severity.ERROR, $"Error renaming file {fileId} :");
                    var error = HandleEapiError(renameResponse.Errors);
                    // EAPIError is the only field set here; the caller has to correlate the
                    // failure with fileId itself.
                    if (error != null)
                        renameFailed.EAPIError = error.Code;
                }
            }
            catch (WebException webEx)
            {
                HandleWebException(webEx);
                Logger.LogException(webEx, $" error renaming file {fileId} :");
                renameFailed = new RenameFailed();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, $" error renaming file {fileId} :");
                renameFailed = new RenameFailed();
            }

            return renameFailed;
        }


        /// <summary>
        /// Fetches the target folder, uploads the file, and then builds a RevInfo from both
        /// responses. Success is set only at the very end, so every early return or caught
        /// exception leaves Success false and State unset.
        /// </summary>
        public async Task<OperationState<RevInfo>> UploadFile(string folderId, string path, CancellationToken cancellationToken, string md5)
        {
            OperationState<RevInfo> revInfo;

            // action starts out null, so the coalescing below always assigns OnUpdateProgress.
            // Progress<int> then raises its callbacks on the synchronization context captured when
            // it was constructed.
            Action<int> action = null;
            revInfo = new OperationState<RevInfo>();
            try
            {
                var fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                    throw new FileNotFoundException(path);

                var builder = new UriBuilder(Uri.UriSchemeHttps, SyncConfig.Auth);
                var client = new EnterpriseApiProvider(builder.ToString(), ApiHelper.Proxy, AccessToken, Logger);

                //for getting creator email, permissions...
                var folderResponse = await client.GetFolderAsync(int.Parse(folderId));

                // If the folder lookup fails, the upload never starts. The folder's creator and
                // permissions are needed later to build the RevInfo.
                if (folderResponse.Errors != null)
                {
                    Logger.WriteLine(Severity.DEBUG, $" error getting folder {folderId} info");
                    HandleEapiError(folderResponse.Errors);
                    return revInfo;
                }
                
                var fileResponse = await client.UploadFileToFolderAsync(path, int.Parse(folderId),
                        new Progress<int>(action ?? (action = OnUpdateProgress)), cancellationToken);

                if (fileResponse.Errors != null)
                {
                    Logger.WriteLine(Severity.DEBUG, $" error uploading file {path}");

                    // Every error is checked. Any ERR_SYSTEM_NO_STORAGE_AVAILABLE entry shows the
                    // quota message and records the code in ErrorCode, so callers can tell a full
                    // quota apart from other failures.
                    foreach (var itemError in fileResponse.Errors.Errors)
                    {
                        if (itemError?.Code == "ERR_SYSTEM_NO_STORAGE_AVAILABLE")
                        {
                            string msg = Gallerel.L10N.StringRepository.Resources.Common.CommonResource.StorageQuotaExceeded;
                            ShowStatusMessageOnThread(msg, true);
                            revInfo.ErrorCode = itemError.Code;
                        }
                    }

                    HandleEapiError(fileResponse.Errors);
                    return revInfo;
                }

                var folder = folderResponse.Data;
                var newfile = fileResponse.Data;

                // If either Data object is null even though there are no errors, the method
                // returns with Success still false.
                if (folder != null && newfile != null)
                {
                    RevInfo resInfo = new RevInfo();
                    // Any type other than "f" is treated as a folder.
                    resInfo.IsFolder = newfile.Type != "f";
                    resInfo.Path = SyncConfig.GetRevInfoStylePath(path);
                    // The create, modify and timestamp fields all come from the server's Modified
                    // value. When that value is null they fall back to default(DateTime), which is
                    // DateTime.MinValue.
                    resInfo.CreateTime = newfile.Modified ?? default(DateTime);
                    resInfo.ModifyTime = newfile.Modified ?? default(DateTime);
                    resInfo.TimeStamp = newfile.Modified ?? default(DateTime);
                    resInfo.ParentId = newfile.ParentId.ToString();
                    resInfo.Creator = new Gallerel.Sync.Common.User()
                    {
                        UserId = newfile.UserId,
                        Email = folder.Creator.Email
                    };
                    // Four permission flags come from the target folder's role permissions; the
                    // remaining arguments are fixed as false, true and null.
                    resInfo.UserRole = new Role(folder.RolePermissions.CanUpdate, folder.RolePermissions.CanCreate, folder.RolePermissions.CanRenameFolder,
                        false, true, folder.RolePermissions.CanDelete, null);
                    resInfo.FileId = newfile.Id.ToString();
                    resInfo.Size = newfile.Size;
                    // If the caller passes a blank md5, the local file is read again to compute
                    // the checksum.
                    resInfo.Md5Sum = String.IsNullOrWhiteSpace(md5) ? Cryptography.GetMd5(path) : md5;
                    resInfo.LocalWriteTime = new FileInfo(path).LastWriteTime;
                    // A Disallowed antivirus status takes precedence. Otherwise the DLP scan
                    // status string is recorded, whatever its value.
                    resInfo.TemporarilyUnavailableState = newfile.AntivirusScanStatus == AntivirusScanStatus.Disallowed ? newfile.AntivirusScanStatus.ToString() : newfile.DlpScanStatus.ToString();
                    resInfo.FileSystemId = IoUtils.GetOSFileSystemId(path, isFolder: false);
                    revInfo.State = resInfo;
                    revInfo.Success = true;
                }
            }
            catch (WebException webEx)
            {
                HandleWebException(webEx);
                Logger.LogException(webEx);
                // On failure the file's custom icon is updated with the exception message. The
                // caller still gets revInfo, with Success false.
                this.UpdateCustomIconOnThread(path, webEx.Message);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                this.UpdateCustomIconOnThread(path, ex.Message);
            }

            return revInfo;
        }
    }
}
