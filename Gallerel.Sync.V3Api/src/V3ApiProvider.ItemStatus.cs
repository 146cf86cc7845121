/*
 * Holds the connectivity check and per-item status lookups of the sync provider. Ping runs one
 * connectivity check at a time under PingLock and hands the result to ProcessConnectivityStatus,
 * and ResetPing clears the status and suspension before pinging again. The folder and file checks
 * each build an EnterpriseApiProvider for https on the SyncConfig.Auth host, fetch the item by
 * numeric id and map the reply to an OperationState<bool>, where a permanently-deleted error
 * counts as a successful true. GetFileInfo instead goes through the IFiles GetInfo call and adapts
 * its payload to a RevInfo, returning null on any failure.
 */
using Gallerel.EnterpriseApi;
using Gallerel.EnterpriseApi.Models;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.Adapters;
using Gallerel.Sync.V3Api.Parameters;
using Gallerel.Sync.V3Api.Parameters.files;
using Gallerel.Sync.V3Api.Parameters.folders;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.Results;
using Gallerel.Utilities.Network;
using Gallerel.Utilities.Threading;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Gallerel.Sync.V3Api
{
    public partial class V3ApiProvider : InternalInterfaces.IGallerelAPIv2, InternalInterfaces.IFolders, InternalInterfaces.IFiles
    {
        public async Task Ping()
        {
            // The lock is held across the whole check, so a second caller waits until the first
            // has processed its result, and disposal releases it even when an exception escapes
            // the try.
            using (var networkLock = await PingLock.LockAsync())
            {
                try
                {
                    // With no auth host or while pings are suspended nothing is checked and
                    // ConnectionStatus keeps its current value.
                    if (!string.IsNullOrEmpty(SyncConfig.Auth) && !_pingCallsSuspended)
                    {
                        var networkAvailability = await _connectivityManager.GetConnectivityStatus(SyncConfig.Auth, ApiHelper.Proxy);
                        // Status processing runs on the thread pool but is still awaited inside
                        // the lock.
                        await Task.Run(() => ProcessConnectivityStatus(networkAvailability));
                    }
                }
                catch (Exception ex)
                {
                    // Every exception is swallowed here, and only ProxyAuthException changes
                    // ConnectionStatus, so other failures leave the previous status in place.
                    Logger.WriteLine(Severity.Debug, string.Format("Ping: {0}", ex.Message));
                    if (ex is ProxyAuthException)
                    {
                        ConnectionStatus = ConnectivityStatus.ProxyServerNotAvailable;
                    }
                }
            }
        }

        public async Task SendMailAsync(IMessage data)
        {
            // The shared token source field is replaced on each call before sending starts.
            _cancellationTokenSource = new CancellationTokenSource();
            await Task.Run(() => SendMessageAsync(data));
        }

        /// <summary>
        /// Being async void, callers cannot await this or observe its completion.
        /// </summary>
        public async void ResetPing()
        {
            // Resuming ping calls before Ping is needed, because Ping skips the check while calls
            // are suspended.
            ConnectionStatus = ConnectivityStatus.Ok;
            _connectivityManager.ResetUrl();
            ResumePingCalls();
            await Ping();
        }

        #region Folders

        public async Task<OperationState<bool>> IsBuzzFolder(string folderId)
        {
            // If an exception is thrown this instance is returned with its default values.
            var isBuzzFolderState = new OperationState<bool>();
            try
            {
                var UriBuilder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth);
                var apiClient = new EnterpriseApiProvider(UriBuilder.ToString(), Gallerel.ServerAccessUtilities.ApiHelper.Proxy, this.AccessToken, this.Logger);
                // A non-numeric id makes int.Parse throw, which lands in the catch below.
                var response = await apiClient.GetFolderAsync(int.Parse(folderId));
                if (response.Errors != null && response.Errors.Errors != null)
                {
                    // A permanently deleted folder is reported as State true with Success true
                    // instead of as a failure.
                    if (response.Errors.Errors.Any(e => e.Code.Equals("ERR_ENTITY_DELETED_PERMANENTLY", StringComparison.InvariantCulture)))
                    {
                        isBuzzFolderState.State = true;
                        isBuzzFolderState.Success = true;
                        return isBuzzFolderState;
                    }
                    else
                    {
                        // Any other error is passed to HandleEapiError and reported as a failure
                        // with State left at its default.
                        HandleEapiError(response.Errors);
                        isBuzzFolderState.Success = false;
                        return isBuzzFolderState;
                    }
                }
                // Only reached when the reply carries no error list, so Data is read as the folder
                // record.
                isBuzzFolderState.State = response.Data.IsSyncable;
                isBuzzFolderState.Success = true;
                return isBuzzFolderState;
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so callers see only the returned
                // state.
                Logger.LogException(e, "");
            }
            return isBuzzFolderState;
        }

        public async Task<OperationState<bool>> IsDeletedFolder(string folderId)
        {
            var isDeletedFolderState = new OperationState<bool>();
            try
            {
                var UriBuilder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth);
                var apiClient = new EnterpriseApiProvider(UriBuilder.ToString(), Gallerel.ServerAccessUtilities.ApiHelper.Proxy, this.AccessToken, this.Logger);
                // Same request as the syncable check, but the result is read from the deleted
                // flag.
                var response = await apiClient.GetFolderAsync(int.Parse(folderId));
                if (response.Errors != null && response.Errors.Errors != null)
                {
                    if (response.Errors.Errors.Any(e => e.Code.Equals("ERR_ENTITY_DELETED_PERMANENTLY", StringComparison.InvariantCulture)))
                    {
                        isDeletedFolderState.State = true;
                        isDeletedFolderState.Success = true;
                        return isDeletedFolderState;
                    }
                    else
                    {
                        HandleEapiError(response.Errors);
                        isDeletedFolderState.Success = false;
                        return isDeletedFolderState;
                    }
                }
                // A folder that is flagged deleted but not yet permanently removed comes back here
                // as State true.
                isDeletedFolderState.State = response.Data.IsDeleted;
                isDeletedFolderState.Success = true;
                return isDeletedFolderState;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "");
            }
            return isDeletedFolderState;
        }

        public async Task<OperationState<bool>> IsDeletedFile(string fileId)
        {
            var isDeletedFileState = new OperationState<bool>();
            try
            {
                var UriBuilder = new UriBuilder(Uri.UriSchemeHttps, this.SyncConfig.Auth);
                var apiClient = new EnterpriseApiProvider(UriBuilder.ToString(), Gallerel.ServerAccessUtilities.ApiHelper.Proxy, this.AccessToken, this.Logger);
                // Files are fetched by the same numeric-id rule, so a non-numeric id also ends in
                // the catch.
                var response = await apiClient.GetFileAsync(int.Parse(fileId));
                if (response.Errors != null && response.Errors.Errors != null)
                {
                    if (response.Errors.Errors.Any(e => e.Code.Equals("ERR_ENTITY_DELETED_PERMANENTLY", StringComparison.InvariantCulture)))
                    {
                        isDeletedFileState.State = true;
                        isDeletedFileState.Success = true;
                        return isDeletedFileState;
                    }
                    else
                    {
                        HandleEapiError(response.Errors);
                        isDeletedFileState.Success = false;
                        return isDeletedFileState;
                    }
                }
                // A file still present with IsDeleted false gives State false with Success true.
                isDeletedFileState.State = response.Data.IsDeleted;
                isDeletedFileState.Success = true;
                return isDeletedFileState;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "");
            }
            return isDeletedFileState;
        }

        public async Task<RevInfo> GetFileInfo(string fileId)
        {
            Logger.WriteLine(Common.Severity.Info, "GetFileInfo");
            try
            {
                var getInfo = new Parameters.files.getInfo();
                getInfo.fileId = fileId;
                // Only these fields are requested, so RevInfoAdapter sees just them in the
                // payload.
                getInfo.return_fields = new List<string>() { "fileId", "size", "fingerprint", "name", "parentId", "created", "modified", "userRole" };
                // The cast reaches the IFiles GetInfo implementation through the interface.
                var serverResponse = await ((InternalInterfaces.IFiles)this).GetInfo(getInfo);
                // A null response or payload falls through to the log line and the null return.
                if (serverResponse != null && serverResponse.payload != null)
                {
                    RevInfo revInfo = RevInfoAdapter.ToRevInfo(serverResponse.payload, this.Logger);
                    Logger.WriteLine(Common.Severity.Debug, string.Format("GetFileInfo returns: {0}", revInfo));
                    return revInfo;
                }
                Logger.WriteLine(Common.Severity.Debug, string.Format("Error in the GetFileInfo for the file with id {0}", fileId));
            }
            catch (Exception e)
            {
                Logger.LogException(e, string.Format("Error in the GetFileInfo for the file with id {0}", fileId));
            }
            // Null is returned both when the server gave no payload and when an exception was
            // thrown.
            return null;
        }

        #endregion Folders
    }
}
