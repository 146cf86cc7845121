using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.Common.Utilities;
using Gallerel.Utilities;
using File = System.IO.File;
using FileAttributes = System.IO.FileAttributes;
using Thread = System.Threading.Thread;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
#if OLDER_COPY
        private async Task SyncNowThread(CancellationToken cancellationToken)
        {
            try
            {
                _logger.WriteLine(Severity.Need, "Starting SyncNow");
                OnBeginSync();

                var syncStatus = true;

                try
                {
                    //Retrieve latest server view
                    var revInfosFromServer = await GetTopFoldersRevInfos(false, false, cancellationToken);
                    if (revInfosFromServer == null)
                    {
                        _logger.WriteLine(Severity.Info, "SyncNow  revInfosFromServer is null");
                        syncStatus = false;
                    }
                    else
                    {
                        await CommonSync(true, revInfosFromServer, cancellationToken);

                        CheckForUpdatedSync(false);
                    }
                }
                catch (SystemException e)
                {
                    _logger.LogException(e, "SystemException in SyncNowThread");
                    CallLetUsKnowReportError(this, new LetUsKnowReportErrorArgs(e, false)); // set up for monitoring.  message only subscribed to by SystemTray.cs
                }
                catch (Exception e)
                {
                    syncStatus = false;
                    _logger.LogException(e, "Exception in SyncNowThread");
                }
                finally
                {
                    try
                    {
                        _serverFacade.RevokeToken();
                    }
                    catch (Exception e)
                    {
                        //do nothing.. in token thread this will be tried later.   Doesn't need to be exception at this point.
                        _logger.LogException(e, "RevokeToken unsuccessful");
                    }
                }

                _logger.WriteLine(Severity.Need, "Finishing SyncNow");
                OnEndSync(syncStatus);
                return;

            }
            catch (SystemException e)
            {
                _logger.LogException(e, "SystemException in SyncNowThread");
                CallLetUsKnowReportError(this, new LetUsKnowReportErrorArgs(e, false)); // set up for monitoring.  message only subscribed to by SystemTray.cs
                return;
            }
            catch (Exception e)
            {
                _logger.LogException(e, "Exception in SyncNowThread");
                return;
            }
        }

        public async Task<Dictionary<string, RevInfo>> GetTopFoldersRevInfos(bool fullPoll, bool allSubfoldersAndFiles, CancellationToken cancellationToken)
        {
            try
            {
                if (fullPoll)
                {
                    return await _serverFacade.GetFullPollRevInfosInRevInfoStyle(_syncConfig.AllSyncFolders, allSubfoldersAndFiles, new EngineDelegatesAndActions(cancellationToken, DisplayMessage, DisplayLocalSetupMessage, DisableWatchers, EnableWatchers));
                }
                else
                {
                    var revInfosPassedByServer = _serverFacade.AllEntitiesFromLastResponse;
                    if (!revInfosPassedByServer.ContainsKey(_syncConfig.AccountSettingsApiName))
                    {
                        return await GetTopFoldersRevInfos(true, allSubfoldersAndFiles, cancellationToken);
                    }

                    var e = revInfosPassedByServer[_syncConfig.AccountSettingsApiName];
                    if (e.SkipSync == "true")
                    {
                        return await GetTopFoldersRevInfos(true, allSubfoldersAndFiles, cancellationToken);
                    }

                    if (e.Deleted)
                    {
                        _logger.WriteLine(Severity.Debug, "Top folder no longer exists on the server");
                        CallLetUsKnowReportError(this,
                            new LetUsKnowReportErrorArgs(
                                new Exception(CommonResource.YourAccountFolderHasBeenDeleted), false));
                        //to set up notify icon by systemtray.cs
                        throw new FatalException(CommonResource.YourAccountFolderHasBeenDeleted);
                    }

                    return new Dictionary<string, RevInfo>
                    {
                        {_syncConfig.AccountSettingsApiName, e}
                    };
                }
            }
            catch (Exception e)
            {
                if (e is WebException && ((WebException)e).Status == WebExceptionStatus.NameResolutionFailure)
                {
                    _logger.LogException(e, "Name Resolution Failure");
                    OnDisplayMessage(LocalizeString.l("LocalSetupNameResFailure"), false, false);
                    return null;
                }
                throw;
            }
        }

        private async Task CommonSync(bool syncNow, Dictionary<string, RevInfo> revInfosFromServer, CancellationToken cancellationToken)
        {
            try
            {
                var queuedItems = GetNumberOfQueuedItems();

                // explicitly check for root folder deletion in response, first thing after obtaining from server.

                if (revInfosFromServer.ContainsKey(_syncConfig.AccountSettingsApiName))
                {
                    var e = revInfosFromServer[_syncConfig.AccountSettingsApiName];
                    if (e.Deleted)
                    {
                        _logger.WriteLine(Severity.Need, "Top folder no longer exists on the server");
                        CallLetUsKnowReportError(this, new LetUsKnowReportErrorArgs(new Exception(CommonResource.YourAccountFolderHasBeenDeleted), false)); // to set up notify icon by systemtray.cs
                        _serverFacade.RevokeToken();
                        throw new FatalException(CommonResource.YourAccountFolderHasBeenDeleted);
                    }
                }

                //Compare that view with the client view
                await CheckForServerDeletesFromLocalFiles(_syncConfig.SyncLocation, syncNow, revInfosFromServer,
                    AdjustSharedBySuffixes());
                if (base.StopRequested)
                {
                    _logger.WriteLine(Severity.Debug, "Stop Requested: Aborting CheckForServerDeletesFromLocalFiles");
                    return;
                }

                await CheckForServerDeletesFromLocalRevs(revInfosFromServer);
                if (base.StopRequested)
                    return;

                HandleFoldersRenamedOnServer();
                if (base.StopRequested)
                    return;

                _logger.WriteLine(Severity.Info, "Are there New Files/Folders on the server and client? " + syncNow);
                if (syncNow)
                {
                    await CleanLocalRevs(false, true, revInfosFromServer, cancellationToken);
                    if (base.StopRequested)
                        return;

                    //queue actions for File/Folders on server not on the client
                    AreFoldersUploaded(_syncConfig.SyncLocation, revInfosFromServer, false,
                        cancellationToken);
                    if (base.StopRequested)
                        return;

                    AreFilesUploaded(_syncConfig.SyncLocation, revInfosFromServer, false,
                        cancellationToken);
                    if (base.StopRequested)
                        return;
                }

                CleanRevCache();
                _logger.WriteLine(Severity.Debug, "CleanRevCache");

                NotSyncableFiles.ClearMissing(cancellationToken); //remove from resolve window if file has been deleted or moved

                // if no actions were queued, lets do a few actions to make sure things are insync.

                if (queuedItems == GetNumberOfQueuedItems() && !IsBusy())
                {
                    // because queued items are removed from the resolve list once they are complete, you can no longer see them on the resolve window, even when there was an error sending them
                    // therefore do not reset items that were sending before and did not succesfully send.

                    NotSyncableFiles.ResetItems(ReasonNotToSync.FAILED_OVERWRITE_CONFLICT, true, false, cancellationToken);
                    NotSyncableFiles.ResetItems(ReasonNotToSync.FAILED_UPLOAD_CLOUDSTORAGE, true, true,
                        cancellationToken); // suggests aws issue
                    NotSyncableFiles.ResetItems(ReasonNotToSync.LOCAL_HASH_CALC_FAILURE, true, true,
                        cancellationToken);
                    NotSyncableFiles.ResetItems(ReasonNotToSync.UNABLE_GET_MTIME, true, true,
                        cancellationToken); // suggests filter driver issue
                    NotSyncableFiles.ResetItems(ReasonNotToSync.NEW_CONTENT_ON_SERVER, true, true,
                        cancellationToken);
                    NotSyncableFiles.ResetItems(ReasonNotToSync.NEW_CONTENT_ON_CLIENT, true, true,
                        cancellationToken);
                    NotSyncableFiles.ResetItems(ReasonNotToSync.NOT_DOWNLOADED, true, false, cancellationToken);
                }
            }

            catch (UserException e)
            {
                _logger.LogException(e, "User Exception in CommonSync");
            }
            catch (Exception e)
            {
                _logger.LogException(e, "Error synching on server");
            }
        }
#endif

        private Dictionary<string, string> AdjustSharedBySuffixes()
        {
            var topFoldersRenamed = new Dictionary<string, string>();
            try
            {
                var d = Directory.GetDirectories(_syncConfig.SyncLocation, "*",
                    SearchOption.TopDirectoryOnly); // empty results ok
                foreach (var f in d)
                {
                    var topFolderPathWithNewSharedBySuffix = RevInfoHelper.GetNameWithAdjustedSharedBySuffix(f, _syncConfig);
                    if (!string.IsNullOrEmpty(topFolderPathWithNewSharedBySuffix))
                    {
                        var renamed = RenameFolderWithoutWatchers(f, topFolderPathWithNewSharedBySuffix, false);
                        if (!renamed) // can only rename on case-insensitive file systems
                        {
                            topFoldersRenamed.Add(Path.GetFileName(topFolderPathWithNewSharedBySuffix),
                                Path.GetFileName(f));
                        }
                    }
                }
            }
            catch
            {
            }

            return topFoldersRenamed;
        }

        private bool HandleFoldersRenamedOnServer()
        {
            _logger.WriteLine(Severity.Need, "HandleFoldersRenameOnServer");

            var foldersToRename = FindFoldersRenameOnServer();

            var foldersToIgnoreRename = new List<string>();
            foreach (var pair in foldersToRename)
            {
                if (!CanRenamedFolderOnServerBeCreatedOnClient(pair.Value.NewNameOnServer, pair.Value.OldNameOnServer))
                {
                    foldersToIgnoreRename.Add(pair.Key);
                }
            }

            foreach (var removeMe in foldersToIgnoreRename)
            {
                foldersToRename.Remove(removeMe);
            }

            var renamed = RenameFoldersOnClient(foldersToRename);
            if (!renamed)
            {
                return false;
            }

            _logger.WriteLine(Severity.Need, "HandleFoldersRenameOnServer Done");
            return true;
        }

        private bool RenameFoldersOnClient(Dictionary<string, FolderRenameItem> foldersToRename)
        {
            try
            {
                var foldersToRenameByDepth = foldersToRename.OrderByDescending(f => f.Key.Length);
                foreach (var folderToRename in foldersToRenameByDepth)
                {
                    var oldPath = folderToRename.Key;
                    var newNameOnClient = folderToRename.Value.NewNameOnClient;
                    var parentFolderPath = IoUtils.GetParentDirectoryPath(oldPath);
                    var newPath = Path.Combine(parentFolderPath, newNameOnClient);
                    var oldFullPath = Path.Combine(_syncConfig.SyncLocation, oldPath);
                    var newFullPath = Path.Combine(_syncConfig.SyncLocation, newPath);

                    if (!oldFullPath.IsDifferentInCaseOnly(newFullPath) && Directory.Exists(newFullPath))
                    {
                        var message = String.Format(CommonResource.FolderWithSameName, oldPath, newPath);
                        _logger.WriteLine(Severity.Debug, message);
                        OnDisplayMessage(message);
                        return false;
                    }

                    _logger.WriteLine(Severity.Debug, $"Attempting to rename folder '{oldFullPath}' to '{newFullPath}'");

                    if (!Directory.Exists(oldFullPath))
                    {
                        var revInfo = _fileInfoRepository.GetRevInfo(oldPath);
                        var otherPathWithFolder = FindFolderByOsFileId(revInfo, _syncConfig.SyncLocation);
                        if (otherPathWithFolder != null)
                        {
                            var message = String.Format(CommonResource.FolderDoubleRename, oldPath, newPath,
                                otherPathWithFolder);
                            _logger.WriteLine(Severity.Debug, message);
                            OnDisplayMessage(message);
                            return false;
                        }

                        var message1 = String.Format(
                            revInfo.IsRoot ? CommonResource.FolderRenameandDeletedRoot : CommonResource.FolderRenameandDeleted, oldPath,
                            newPath);
                        _logger.WriteLine(Severity.Debug, message1);
                        OnDisplayMessage(message1);
                    }
                    else
                    {
                        try
                        {
                            Microsoft.VisualBasic.FileSystem.Rename(oldFullPath, newFullPath);
                            _clientFolderRenamesToIgnore.Add(newFullPath);
                        }
                        catch (FileNotFoundException e)
                        {
                            var message = string.Format(CommonResource.FileNotFoundExceptionOnDoubleRename, oldPath,
                                newPath);
                            _logger.LogException(e, message);
                            OnDisplayMessage(message);
                            return false;
                        }
                        catch (Exception e)
                        {
                            var message = string.Format(CommonResource.ExceptionWhileAttemptingRenameFolder,
                                oldPath, newPath, e.Message);
                            _logger.LogException(e, message);
                            OnDisplayMessage(message);
                            return false;
                        }

                        _logger.WriteLine(Severity.Debug, "Adjusting RevinfoCache on folder rename");
                        _fileInfoRepository.AdjustKeysOnRename(oldPath, newPath, folderToRename.Value.OldNameOnServer,
                            folderToRename.Value.NewNameOnServer);

                        _fileInfoRepository.Save(false);
                        _foldersToSync.RenameFolderToSync(oldPath, newPath);

                        _renamingClientFolder?.Invoke(oldFullPath, newFullPath);
                        _logger.WriteLine(Severity.Debug, "Folder rename done");

                        var message1 = string.Format(CommonResource.RenamingClientFolder, oldPath, newPath);
                        _displayNotification?.Invoke(message1);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e, "Exception in the RenameFoldersOnClient! Returning false.");
                return false;
            }

            return true;
        }


        private static string FindFolderByOsFileId(RevInfo ri, string folder)
        {
            if (ri == null)
            {
                return null;
            }

            if (IoUtils.GetOSFileSystemId(folder, true) == ri.FileSystemId)
            {
                return folder;
            }

            foreach (var subFolder in Directory.GetDirectories(folder))
            {
                var otherPathWithFolder = FindFolderByOsFileId(ri, subFolder);
                if (otherPathWithFolder != null)
                {
                    return otherPathWithFolder;
                }
            }

            return null;
        }

        public RevInfo FindFolderByIdInServerList(string folderId)
        {
            return _serverFacade.AllEntitiesFromLastResponse == null ? null : _serverFacade.AllEntitiesFromLastResponse.GetFolderById(folderId);
        }

        private Dictionary<string, FolderRenameItem> FindFoldersRenameOnServer()
        {
            var folderRenameItems =
                new Dictionary<string, FolderRenameItem>();

            var allFoldersFromRepo =
                _fileInfoRepository.Values.Where(ri => ri.IsFolder);

            foreach (var folderFromRepo in allFoldersFromRepo)
            {
                var folderId = folderFromRepo.FolderId.ToString(CultureInfo.InvariantCulture);

                // find the revInfo in the server list of infos
                // if one exists, then see if the names match
                var serverRevInfo = FindFolderByIdInServerList(folderId);
                if (serverRevInfo != null &&
                    !serverRevInfo.FolderName.Equals(folderFromRepo.ServerFolderName, StringComparison.CurrentCulture))
                {
                    var newClientFolderName = RevInfoHelper.GenerateTopFolderName(
_fileInfoRepository.Values,
serverRevInfo,
_syncConfig.SharedByLeft,
_syncConfig.SharedByRight);

                    // create a structure to hold some renaming info
                    folderRenameItems.Add(folderFromRepo.Path,
                        new FolderRenameItem
                        {
                            OldNameOnServer = folderFromRepo.ServerFolderName,
                            NewNameOnServer = serverRevInfo.FolderName,
                            NewNameOnClient = newClientFolderName
                        });
                }
            }

            return folderRenameItems;
        }

        #region ComparingClientServerSync

#if OLDER_COPY
        private async Task<bool> CheckScheduledSync()
        {
            try
            {
                if (StopRequested)
                    return false;

                try
                {
                    var startTime = _syncConfig.PatchStartTime.TimeOfDay;
                    if (_syncConfig.PatchStartDate > DateTime.MinValue &&
                        _syncConfig.PatchStartDate <= DateTime.Now &&
                        startTime <= DateTime.Now.TimeOfDay)
                    {
                        _logger.WriteLine(Severity.Info, "Doing Scheduled Sync");

                        var revInfosFromServer =
                            await GetTopFoldersRevInfos(true, false, new CancellationToken());
                        if (revInfosFromServer == null)
                        {
                            return true;
                        }

                        if (revInfosFromServer.ContainsKey(_syncConfig.AccountSettingsApiName))
                        {
                            var e = revInfosFromServer[_syncConfig.AccountSettingsApiName];
                            if (e.Deleted)
                            {
                                _logger.WriteLine(Severity.Need, "Top folder no longer exists on the server");
                                CallLetUsKnowReportError(this,
                                    new LetUsKnowReportErrorArgs(
                                        new Exception(CommonResource.YourAccountFolderHasBeenDeleted), false));
                                // to set up notify icon by systemtray.cs
                                _serverFacade.RevokeToken();
                                throw new FatalException(CommonResource.YourAccountFolderHasBeenDeleted);
                            }
                        }

                        var notProcessedActions = _actionQueueManager.GetUnprocessedActions();
                        foreach (var queueItem in notProcessedActions)
                        {
                            if (queueItem.File != null)
                            {
                                _actionQueueManager.TryToProcess(queueItem,
                                    new CancellationToken());
                            }
                            else
                            {
                                _actionQueueManager.ProcessItemIgnoreExceptions(queueItem,
                                    new CancellationToken());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex, "Error in checking scheduled sync");
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e, "Error in checking scheduled sync.. outside the scheduled sync");
            }

            return true;
        }

        public async Task CheckForUpdatedSync(object calledByUserObject)
        {
            try
            {
                
                var firstFolderPath = "";
                if (_syncConfig.AllSyncFolders != null && _syncConfig.AllSyncFolders.Count > 0)
                {
                    firstFolderPath = _syncConfig.AllSyncFolders[0];
                }
                var mdmstatus = _serverFacade.MdmStatus;
                var policyStatus = _serverFacade.PolicyStatus;

                var s = await _serverFacade.CheckForUpdatedData(firstFolderPath, mdmstatus, policyStatus) as string;
                if (s != null)
                {
                    var latestVersionFromServer =
                        CurrentVersion.DecodeXml(s);

                    var compared = _version.CompareTo(latestVersionFromServer.Number);
                    if (compared < 0 // This product has an older version
                        && calledByUserObject?.ToString().ToUpper().CompareTo("TRUE") == 0)
                    {
                        CallAskForUpdate(this, latestVersionFromServer);
                    }
                    else if (compared > 0)
                    {
                        _logger.WriteLine(Severity.Debug, "Latest Version from server is lower than current version");
                    }
                    else if (compared == 0)
                    {
                        _logger.WriteLine(Severity.Debug, "Both version are same currently running version and from server");
                        if (calledByUserObject?.ToString().ToUpper().CompareTo("TRUE") == 0)
                        {
                            CallAskToContinueCurrentVersion(this, latestVersionFromServer);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
#endif

        private void DownloadUpdate(CurrentVersion latestVersionFromServer)
        {
            _logger.WriteLine(Severity.Debug, "Client synchronized, starting update...");
            _downloadNewVersion?.Invoke();

            var wC = new WebClient();

            wC.DownloadFileCompleted +=
                DownloadFileCompleted;

            var uri = new Uri(latestVersionFromServer.Location);

            var libraryPath = GetUserDataPath() + Path.DirectorySeparatorChar + "GallerelSyncPackage.zip";
            wC.DownloadFileAsync(uri, libraryPath);
        }

        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string updatedPath;
            string path;
            try
            {
                _logger.WriteLine(Severity.Debug, "New Version download complete");
                path = GetUserDataPath();
                updatedPath =Path.Combine(path, "GallerelSyncPackage.zip");
            }
            catch (Exception ex)
            {
                _logger.LogException(ex, "");
                return;
            }

            ExtractFromZip(updatedPath, path);
        }

        public void ExtractFromZip(string zipFile, string path)
        {
            try
            {
                _logger.WriteLine(Severity.Debug,
                    $"Extracting the zip file '{zipFile}' in the '{path}'");

                using (var package = Package.Open(zipFile, FileMode.Open,
                    FileAccess.Read)) //use its real path
                {
                    var updateVersion = package.PackageProperties.Version;
                    if (updateVersion == null)
                    {
                        _logger.WriteLine(Severity.Debug,
                            "Cannot obtain version from the Zip file. Canceling the update.");
                        try
                        {
                            package.Close();
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogException(ex, "");
                            return;
                        }
                    }

                    if (updateVersion == _version)
                    {
                        _logger.WriteLine(Severity.Debug,
                            $"The version from the zip file '{_version}' in the same as current version of the product. Canceling the update.");
                        try
                        {
                            package.Close();
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogException(ex, "");
                            return;
                        }
                    }

                    var fullpath = Path.Combine(path, updateVersion);
                    if (!IsPathUnderFolder(path, fullpath))
                    {
                        _logger.WriteLine(Severity.Debug,
                            $"The version from the zip file '{updateVersion}' is not a valid folder name. Canceling the update.");
                        try
                        {
                            package.Close();
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogException(ex, "");
                            return;
                        }
                    }

                    if (!Directory.Exists(fullpath))
                    {
                        CreateFolders(fullpath);
                    }
                    else
                    {
                        Directory.Delete(fullpath, true);
                        CreateFolders(fullpath);
                    }

                    foreach (var part in package.GetParts())
                    {
                        if (part.ContentType == "application/zip" || part.ContentType == "text/xml")
                        {
                            var relativeFilePath = part.Uri.ToString().Substring(1)
                                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                            var filePath = Path.Combine(fullpath, relativeFilePath);
                            if (!IsPathUnderFolder(fullpath, filePath))
                            {
                                _logger.WriteLine(Severity.Debug,
                                    $"File '{part.Uri}' is not extracted. Path is outside the update folder");
                                continue;
                            }
                            IoUtils.CreateFolderIfNeeded(filePath);
                            _logger.WriteLine(Severity.Debug, $"Extracting file '{filePath}'");
                            using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
                            using (var fileStream = File.OpenWrite(filePath))
                            {
                                var buffer = new byte[4096];
                                int count;
                                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fileStream.Write(buffer, 0, count);
                                }
                                fileStream.Close();
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Debug,
                                $"File '{part}' is not extracted. Content Type '{part.ContentType}'");
                        }
                    }

                    var location = Path.Combine(fullpath, "Syncit.exe");

                    #region Finding Hash of extracted Main executable using MD5 

                    string valueToCompare;
                    var fileInfo = new FileInfo(location);
                    byte[] fileBuffer;
                    using (var buffered1 =
                        new BufferedStream(File.OpenRead(location), (int)fileInfo.Length))
                    {
                        var buffer = new byte[(int)fileInfo.Length];
                        //read whole file into memory
                        buffered1.Read(buffer, 0, (int)fileInfo.Length);

                        fileBuffer = buffer;
                        //Close this file
                        buffered1.Close();
                    }

                    using (var bufferedStreamReader =
                        new BufferedStream(File.OpenRead(location), 1200000))
                    {
                        using (var md5 = MD5.Create())
                        {
                            var hash = md5.ComputeHash(bufferedStreamReader);

                            var sb = new StringBuilder();
                            foreach (var t in hash)
                            {
                                sb.Append(t.ToString("x2"));
                            }

                            valueToCompare = Helper.EncryptString(sb.ToString(), true);
                        }

                        bufferedStreamReader.Close();
                    }

                    var versionHash = package.PackageProperties.Description;
                    package.Close();

                    if (valueToCompare != versionHash &&
                        Helper.VerifyDigitalSignature(fileBuffer, Convert.FromBase64String(versionHash)) ==
                        false)
                    {
                        _logger.WriteLine(Severity.Debug, "New Version failed extraction");
                        Directory.Delete(fullpath, true);
                        return;
                    }

                    _logger.WriteLine(Severity.Debug, $"New Version {updateVersion} extracted");

                    NewClientVersion = updateVersion;
                    _newVersionExtracted?.Invoke(updateVersion);

                    #endregion
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e, "Error Extracting from zip: ");
            }
        }

        private static bool IsPathUnderFolder(string folder, string candidate)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var candidateFull = Path.GetFullPath(candidate);
            return candidateFull.Length > baseFull.Length &&
                   candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        private void CreateFolders(string fullpath)
        {
            _logger.WriteLine(Severity.Need, "Creating folders");
            Directory.CreateDirectory(fullpath);
            Directory.CreateDirectory(Path.Combine(fullpath, "TableFiles"));
        }

        #endregion

        #region Find unsynched items functions

#if OLDER_COPY
        private async Task CheckForServerDeletesFromLocalFiles(string folderPath, bool downloadNow,
            Dictionary<string, RevInfo> revInfosFromServer, Dictionary<string, string> unsyncableFolders)
        {
            if (downloadNow || unsyncableFolders.Count > 0)
            {
                //there must be a revinfo for each file.  Go through each file and compare.  If there is no revinfo for the file, does it need to be downloaded?

                if (IoUtils.IsPathTooLong(folderPath, _syncConfig.SyncLocation,true) )
                {
                    return;
                }

                var files = Directory.GetFiles(folderPath); // empty results ok

                var syncLocationPathLength = _syncConfig.SyncLocation.Length + 1;


                foreach (var filePath in files)
                {
                    if (base.StopRequested)
                        return;

                    if (IoUtils.IsPathTooLong(filePath, _syncConfig.SyncLocation, true))
                    {
                        if (!this.NotSyncableFiles.Contains(ReasonNotToSync.PATH_TOO_LONG, filePath))
                        {
                            var folder = filePath.Substring(0, filePath.LastIndexOf(Path.DirectorySeparatorChar));
                            if (!this.NotSyncableFiles.Contains(ReasonNotToSync.PATH_TOO_LONG, folder))
                            {
                                CallInvalidFileNameWithParentReplication(filePath, folderPath, true);
                            }                           

                            this.NotSyncableFiles.AddOrUpdate(ReasonNotToSync.PATH_TOO_LONG, filePath);
                        }
                        continue;
                    }

                    //try get revInfo.  Don't worry if its there from history.  Just try adding it.
                    var isUnsyncable = _fileInfoRepository.IsUnsyncable(filePath);
                    if (!isUnsyncable)
                    {
                        var filePathForServer =
                            filePath.Substring(syncLocationPathLength)
                                .Replace(Path.DirectorySeparatorChar, '/');
                        var revInfo = _fileInfoRepository.GetRevInfo(filePathForServer, true);

                        if (revInfo.IsDownloadOnly() || unsyncableFolders.Count > 0)
                        {
                            if (revInfosFromServer != null &&
                                revInfosFromServer.ContainsKey(filePathForServer))
                            {
                                var tempRevInfoFromServer = revInfosFromServer[filePathForServer];
                                if (tempRevInfoFromServer.IsFolder) // folder names can conflict with file names
                                {
                                    _logger.WriteLine(Severity.Need,
                                        "revInfosFromServer.ContainsKey(filePathForServer) File exsits under new name?: " +
                                        filePathForServer);
                                    continue;
                                }

                                revInfo.IsUploaded = true;
                                _fileInfoRepository.Save(true, revInfo);
                            }
                            else
                            {
                                if (downloadNow)
                                {
                                    _logger.WriteLine(Severity.Need, "File on local system and in local cache, but not on the server: " +
                                                                     filePathForServer + " " + revInfo.IsNew);

                                    if (String.IsNullOrWhiteSpace(revInfo.FileId))
                                    {
                                        _logger.WriteLine(Severity.Need,
                                        "File on local system, in local cache with fileId=0 or uploaded==false, but not on the server. Do nothing: " +
                                        filePathForServer + " " + revInfo.IsNew);

                                        continue;
                                    }

                                    var remoteRevInfo = FindFolderByIdInServerList(revInfo.FileId);
                                    if (remoteRevInfo != null)
                                    {
                                        // If the remote rev info was renamed, then do not delete it
                                        var serverFileName = remoteRevInfo.ServerFileName;
                                        if (revInfo.ServerFileName.Equals(serverFileName))
                                        {
                                            _fileInfoRepository.Remove(filePathForServer, true);
                                            continue;
                                        }

                                        _logger.WriteLine(Severity.Need,
                                            "Renamed on server, do not delete file: " +
                                            filePathForServer + " " + revInfo.IsNew);
                                        continue;
                                    }
                                    
                                    var folderRevInfo = _fileInfoRepository.GetRevInfo(IoUtils.GetParentDirectoryPath(filePathForServer));
                                    if (String.IsNullOrWhiteSpace(folderRevInfo.FileId) || String.IsNullOrWhiteSpace(folderRevInfo.ParentID)) 
                                    {
                                        // We can't check the folder because it is not locally sync'd, and the parent does not have an ID
                                        // if the parent does not have an ID, then it is a user's file, and can't be changed by majority of usage
                                    }                                    
                                    else
                                    {
                                        // Check and see if folder exists, if not we erase this file and will overwrite later in CreateNewFiles
                                        var avalibleFolders = _serverFacade.AllEntitiesFromLastResponse.ContainsRevInfo(folderRevInfo);
                                        if (!avalibleFolders)
                                        {
                                            _logger.WriteLine(Severity.Need,
                                                "Folder not on server, delete file: " +
                                                filePathForServer + " " + revInfo.IsNew);
                                            _fileInfoRepository.Remove(filePathForServer, true);
                                            continue;
                                        }
                                     }


                                    // isNew indicates not uploaded..  this will queue large files for upload again.
                                    if (!revInfo.IsNew)
                                        _actionQueueManager.TryToEnqueueItem(QueueAction.Create,
                                            Path.GetFileName(filePathForServer),
                                            filePath,
                                            null,
                                            null,
                                            new CancellationToken(),
                                            null,
                                            "CheckForServerDeletesFromLocalFiles");

                                }
                            }
                        }
                    }
                }

                _fileInfoRepository.Save();

                var directories = Directory.GetDirectories(folderPath); // empty results ok

                foreach (var directoryPath in directories)
                {
                    if (base.StopRequested)
                        return;

                    if (IoUtils.IsPathTooLong(directoryPath, _syncConfig.SyncLocation, true))
                    {
                        if (!this.NotSyncableFiles.Contains(ReasonNotToSync.PATH_TOO_LONG, directoryPath))
                        {
                           
                                CallInvalidFileNameWithParentReplication(directoryPath, folderPath, true);
                         
                            this.NotSyncableFiles.AddOrUpdate(ReasonNotToSync.PATH_TOO_LONG, directoryPath);
                        }
                        continue;
                    }

                    var dscBasedOff = 0;
                    var dscExcluded = 0;

                    var folderRet = IsFolderValidToSync(directoryPath, out dscBasedOff,
                        out dscExcluded); // empty results ok

                    if (!folderRet)
                    {
                        continue;
                    }

                    // try get revInfo.  Don't worry if its there from history.  Just try adding it.
                    var _directoryPathForServer =
                        directoryPath.Substring(syncLocationPathLength)
                            .Replace(Path.DirectorySeparatorChar, '/');
                    var isUnsyncable =
                        unsyncableFolders.ContainsKey(_directoryPathForServer); // excluded is doesnt look in file system
                    if (isUnsyncable)
                    {
                        var isTopFolderIgnored = _syncConfig.AllDownloadOnlyFolders.Contains(_directoryPathForServer);
                        if (!isTopFolderIgnored)
                        {
                            var foldersParentPath = IoUtils.GetParentDirectoryPath(_directoryPathForServer);
                            var foldersParentRevInfo = _fileInfoRepository.GetRevInfo(foldersParentPath, true);
                            if (!foldersParentRevInfo.ContinuousSync &&
                                !_syncConfig.AllDownloadOnlyFolders.Contains(foldersParentPath))
                            {
                                await CheckForServerDeletesFromLocalFiles(directoryPath, downloadNow,
                                    revInfosFromServer, unsyncableFolders);
                            }
                        }
                    }
                    else if (downloadNow)
                    {
                        var exists = revInfosFromServer == null || revInfosFromServer.ContainsKey(_directoryPathForServer);
                        if (exists) 
                        {
                            continue; // exists
                        }
                        // not in rev list.   key decision to downloadNow && file/folder has not been removed from server

                        _logger.WriteLine(Severity.Need, "Folder on local system and in local cache, but not on the server: " + _directoryPathForServer);

                        // if the folder was renamed on the server it might exist on the server with the old name.  let's make sure that it doesn not exits in cache with the new name.

                        var revInfo = _fileInfoRepository.GetRevInfo(_directoryPathForServer, true);

                        if (String.IsNullOrWhiteSpace(revInfo.FileId)) // was just a folder created after the local files were added
                        {
                            _logger.WriteLine(Severity.Need,
                              "Folder on local system and in local cache with fileId = 0, but not on the server... Not deleting: " +
                              _directoryPathForServer);

                            continue;
                        }
                        
                        var remoteRevInfo = FindFolderByIdInServerList(revInfo.FileId);
                        if (remoteRevInfo != null)
                        {
                            // If the remote rev info was renamed, then do not delete it
                            var serverFileName = remoteRevInfo.ServerFileName;
                            if (revInfo.ServerFileName.Equals(serverFileName))
                            {
                                _fileInfoRepository.Remove(_directoryPathForServer, true);
                            }
                            else
                            {
                                _logger.WriteLine(Severity.Need, "Renamed on server, do not delete folder: " +
                                                                 _directoryPathForServer);
                                continue;
                            }
                        }
                        else
                        {
                            var folderParent = IoUtils.GetParentDirectoryPath(revInfo.Path);
                            if (!String.IsNullOrWhiteSpace(folderParent) && _fileInfoRepository.Contains(folderParent))
                            {
                                var revInfoOfParentFolder =
                                    _fileInfoRepository.GetRevInfo(folderParent);
                                if (revInfoOfParentFolder.ServerDeleted || revInfoOfParentFolder.IsIgnored() || revInfoOfParentFolder.Deleted)
                                { 
                                    _logger.WriteLine(Severity.Need,
                                        "Parent Folder on local system and in local cache tree, but may have been deleted from server " +
                                        _directoryPathForServer);
                                }
                                else if (Directory.Exists(revInfo.FullPath))
                                {
                                    _logger.WriteLine(Severity.Need,
                                        "Parent Folder on local system and in local cache tree is still on healthy, delete as intended but not added because folder is empty " +
                                        _directoryPathForServer);
                                }
                                else 
                                {
                                    _logger.WriteLine(Severity.Need,
                                        "Parent Folder on local system and in local cache tree, but empty and not on server, still delete" +
                                        _directoryPathForServer);
                                }
                                _fileInfoRepository.Remove(_directoryPathForServer, true);
                            }
                        }

                        try
                        {
                            await CheckForServerDeletesFromLocalFiles(directoryPath, downloadNow, revInfosFromServer, unsyncableFolders);//recurse into deleted folders to verify empty
                            Directory.Delete(directoryPath, true); // recursive delete
                            _logger.WriteLine(Severity.Need, "Deleted folder on local system tree that is gone from server " + _directoryPathForServer);

                            _fileInfoRepository.Save();
                        }
                        catch (Exception ex)
                        {
                            _logger.WriteLine(Severity.Need, "Exception deleting folder in CheckForServerDeletesFromLocalFiles " +
                                                     directoryPath + " " + ex.Message);
                        }
                    }
                    else
                    {
                        _directoryPathForServer =
                            directoryPath.Substring(syncLocationPathLength)
                                .Replace(Path.DirectorySeparatorChar, '/');

                        var revInfo = _fileInfoRepository.GetRevInfo(_directoryPathForServer, true);

                        if (!Directory.Exists(directoryPath) && _fileInfoRepository.Contains(revInfo.ParentFolderPath ?? "", false) && !revInfo.IsNew)
                        {
                            if (String.IsNullOrWhiteSpace(revInfo.FileId)) // was just a folder created after the local files were added
                            {
                                _logger.WriteLine(Severity.Need,
                                    "Folder on local system and in local cache with fileId = 0, but not on the server... Not deleting: " +
                                    _directoryPathForServer);
                                continue;
                            }

                            _fileInfoRepository.Remove(_directoryPathForServer, true);
                        }

                        else if (Directory.Exists(directoryPath) && _fileInfoRepository.Contains(revInfo.ParentFolderPath, true) && _fileInfoRepository.CanCreate(revInfo.ParentFolderPath))
                        {
                            var name = Path.GetFileName(directoryPath);
                            var path = _syncConfig.GetRevInfoStylePath(directoryPath);
                            var parentPath = _syncConfig.GetRevInfoStylePath(IoUtils.GetParentDirectoryPath(directoryPath));
                            var _parentFolderRevInfo = _fileInfoRepository.GetRevInfo(parentPath, false);

                            if ((String.IsNullOrWhiteSpace(_parentFolderRevInfo.FileId) &&
                                String.IsNullOrWhiteSpace(_parentFolderRevInfo.ParentID))
                                || _fileInfoRepository.Contains(path) 
                                || (!String.IsNullOrWhiteSpace(IoUtils.GetParentDirectoryPath(path)) && !_fileInfoRepository.Contains(IoUtils.GetParentDirectoryPath(path))) )
                            {
                                // do nothing.. parent doesnt exist on app extensions and is system root, or its in the revinfocache or has been deleted out from under us
                            }
                            else
                            {
                                _actionQueueManager.TryToEnqueueItem(QueueAction.Create,
                                            new DirectoryInfo(directoryPath).Name,
                                            directoryPath,
                                            null,
                                            null, new CancellationToken(), null, "CheckForServerDeletesFromLocalFiles" );
                                
                            }

                        }

                        await CheckForServerDeletesFromLocalFiles(directoryPath, downloadNow, revInfosFromServer,  unsyncableFolders);
                    }
                }
            }
        }

        private async Task CheckForServerDeletesFromLocalRevs(Dictionary<string, RevInfo> revInfosFromServer)
        {
            var invalidRevInfoPaths = _fileInfoRepository.CheckForInvalidPaths();
            await CheckForServerDeletesFromLocalRevsAux(revInfosFromServer, invalidRevInfoPaths);
        }

        private async Task CleanLocalRevs(bool uploadNow, bool downloadNow,
            Dictionary<string, RevInfo> revInfosFromServer,
            CancellationToken cancellationToken)
        {
            try
            {
                var filePaths = _fileInfoRepository.GetFilePathsToDelete();

                foreach (var filePath in filePaths)
                {
                    if (base.StopRequested)
                        return;

                    _logger.WriteLine(Severity.Debug, "filePaths based on GetFilePathsToDelete" + filePath);

                    var fullPath = IoUtils.MergePath(_syncConfig.SyncLocation, filePath);

                    var fileInfo = _fileInfoRepository.GetRevInfo(filePath);

                    if (fileInfo.Invalid || fileInfo.Deleted)
                    {
                        _logger.WriteLine(Severity.Debug, "Marked for Deletion: " + fullPath + " " + fileInfo.Path);
                        try
                        {
                            if (Directory.Exists(fullPath)
                                && (fileInfo.Invalid && !Directory.EnumerateFileSystemEntries(fullPath).Any()
                                    || fileInfo.Deleted && !_fileInfoRepository.HasDeletedChildren2(fullPath)
                                )
                            )
                            {
                                _logger.WriteLine(Severity.Debug, "Deleting Empty Directory on OS" + fullPath);
                                Directory.Delete(fullPath, true);

                            }
                            else if (File.Exists(fullPath))
                            {
                                if (fileInfo.Invalid)
                                {
                                    _logger.WriteLine(Severity.Debug,
                                        "cleanLocaRevs - fileinfo.Invalid for Deleting File on OS" + fullPath + ". Attempting an upload just in case version controll does not remove automaticall.");
                                    _actionQueueManager.TryToEnqueueItem(
                                    QueueAction.Create,
                                    Path.GetFileName(fullPath),
                                    fullPath,
                                    cancellationToken: cancellationToken,
                                    situation: "CleanLocalRevs");

                                }

                                else
                                {
                                    File.Delete(fullPath);
                                }
                            }
                            else
                            {
                                _logger.WriteLine(Severity.Debug,
                                    "Failed Deleting File  or Directory, does not exist" + fullPath);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.WriteLine(Severity.Need, "Could not delete " + fullPath + e.Message);
                        }


                        _logger.WriteLine(Severity.Need, "Removing file from history: " + filePath);
                        _fileInfoRepository.Remove(filePath);

                        continue;
                    }
                }

                if (!downloadNow)
                    return;

                // Try to download missing files

                var downloadPaths = _fileInfoRepository.GetFilePathsToDownload();

                var dirty = false;
                foreach (var filePath in downloadPaths)
                {
                    if (base.StopRequested)
                        return;

                    if (filePath == WebdavClient._PutTempFileName)
                    {
                        dirty = true;
                        continue;
                    }

                    _logger.WriteLine(Severity.Debug, "Other files obtained by GetFilePathsToDownload: " + filePath);

                    var fullPath = string.IsNullOrEmpty(filePath)
                        ? _syncConfig.SyncLocation
                        : Path.Combine(_syncConfig.SyncLocation, filePath.Replace('/', Path.DirectorySeparatorChar));



                    try
                    {
                        var revInfo = _fileInfoRepository.GetRevInfo(filePath);

                        if (Directory.Exists(fullPath))
                            continue;


                        switch (revInfo.Type)
                        {
                            case "folder":
                                {
                                    if ((File.Exists(fullPath) || revInfo.Invalid || !revInfo.IsValidForNavigation()) && !revInfo.IsSpecialOpLocked())
                                    {
                                        throw new FatalException($"Cannot create folder. Somehow a file exists in its place already. " + fullPath);
                                    }
                                    if (revInfo.Deleted || !_fileInfoRepository.IsValidForDownload(revInfo))
                                    {
                                        continue;
                                    }

                                    var parentDirectory = IoUtils.GetParentDirectoryPath(fullPath);
                                    if (!_fileInfoRepository.CanCreate(parentDirectory)) 
                                    {
                                        if (RetryDownloadOfInvalidFolder())
                                        {
                                            continue;
                                        }
                                    
                                        throw new FatalException($"Cannot create folder. Somehow the parent folder is not going to be downloaded and does not exist." + fullPath);
                                    }

                                    _logger.WriteLine(Severity.Need, "Local File Did Not Exist, Downloading Missing File Dir or dir for File: " + fullPath);

                                    var _tempFolderId = revInfo.FileId;

                                    _actionQueueManager.TryToEnqueueItem(QueueAction.Create,
                                    Path.GetFileName(fullPath),
                                    fullPath,
                                    _tempFolderId,
                                    null,
                                    cancellationToken,
                                    situation: "CleanLocalRevs");

                                    break;
                                }
                            case "file":
                            {
                                // filter out files that are locked

                                if (revInfo.IsDownloadLocked())
                                {
                                    _logger.WriteLine(Severity.Warning, "file is locked, not downloading.. " + fullPath);
                                    continue;
                                }

                                var parentDirectory = IoUtils.GetParentDirectoryPath(fullPath);

                                if (!_fileInfoRepository.CanCreate(parentDirectory))
                                {
                                    if (RetryDownloadOfInvalidFolder())
                                    {
                                        continue;
                                    }
                                    
                                    throw new FatalException($"Cannot create folder. Somehow the parent folder is not going to be downloaded and does not exist. " + parentDirectory);
                                }

                                var filename = revInfo.FileName;
                                string localName;
                                try
                                {
                                    IoUtils.CheckExactName(parentDirectory, filename, out localName);
                                }
                                catch (NotExactPathMatchException e)
                                {
                                    _logger.WriteLine(Severity.Error, e.Message);
                                    throw;
                                }

                                    
                                    
                                if (uploadNow && revInfo.IsUploadLocked()) // need to download new version.
                                {
                                    _logger.WriteLine(Severity.Need, "Conflict - File is locked and needs to be downloaded (but also uploaded): " + fullPath);

                                    if (_syncConfig.KeepFilesIfHashCompareFails)
                                    {
                                            var newLocalPath = Path.Combine(parentDirectory,
                                                	"AVC_Team." + Environment.UserName + "." + Guid.NewGuid() + Path.GetExtension(fullPath));

                                           
                                            _logger.WriteLine(Severity.Need, "Moving possibly newer version of locked file to move to " + newLocalPath);

                                            try
                                            {
                                                await Task.Run(() => File.Move(fullPath, newLocalPath));
                                            }
                                            catch (Exception e)
                                            {
                                                _logger.LogException(e, "Exception moving possibly newer version of locked file to move to the alternative "+ fullPath +" to "+ newLocalPath);
                                                continue;
                                            }

                                            _actionQueueManager.TryToEnqueueItem(
                                                QueueAction.Create,
                                                Path.GetFileName(newLocalPath),
                                                newLocalPath,
                                                revInfo.ParentFolderId,
                                                null,
                                                cancellationToken,
                                                situation: "DownloadLocked");

                                        
                                           // dont overwrite the original becuase we have alreaedy moved it.  schedule a new download of the chage that tried to happen when file is locked
                                        _actionQueueManager.TryToEnqueueItem(
                                                    QueueAction.Download,
                                                    Path.GetFileName(filename),
                                                    fullPath,
                                                    revInfo.FileId,
                                                    new DateTime(revInfo.ServerLastModifiedTime, DateTimeKind.Utc),
                                                    cancellationToken,
                                                    isLocked: true);

                                        
                                        _logger.WriteLine(Severity.Need, "Completed moving possibly newer version of locked file to move to " + newLocalPath);
                                    }

                                    break;
                                }

                                if (revInfo.DownloadLocked) // downloadNow is true here.
                                {
                                     _logger.WriteLine(Severity.Need, "Conflict - File is locked and is already downloaded: " + fullPath);

                                     if (_syncConfig.KeepFilesIfHashCompareFails )
                                     {
                                            var newLocalPath = Path.Combine(parentDirectory,
                                                "AVC_Team." + Environment.UserName + "." + Guid.NewGuid() + Path.GetExtension(fullPath));

                                           
                                            _logger.WriteLine(Severity.Need,
                                                "Moving possibly newer version of locked file to move to " +
                                                newLocalPath);

                                            try
                                            {
                                                await Task.Run(() => File.Move(fullPath, newLocalPath));
                                            }
                                            catch (Exception e)
                                            {
                                                _logger.LogException(e,
                                                    "Exception moving possibly newer version of locked file to move to the alternative " +
                                                    fullPath + " to " + newLocalPath);
                                                continue;
                                            }

                                            _actionQueueManager.TryToEnqueueItem(
                                                QueueAction.Create,
                                                Path.GetFileName(newLocalPath),
                                                newLocalPath,
                                                revInfo.ParentFolderId,
                                                null,
                                                cancellationToken,
                                                situation: "DownloadLocked");

                                            _actionQueueManager.TryToEnqueueItem(
                                                QueueAction.Download,
                                                Path.GetFileName(filename),
                                                fullPath,
                                                revInfo.FileId,
                                                new DateTime(revInfo.ServerLastModifiedTime,DateTimeKind.Utc),
                                                new CancellationToken(),
                                                isLocked: true);

                                            
                                             _logger.WriteLine(Severity.Need,
                                                 "Completed moving possibly newer verison of locked file to move to " +
                                                 newLocalPath);
                                     }

                                     break;
                                }


                                _logger.WriteLine(Severity.Need, "Local File Did Not Exist, Downloading Missing File: " + fullPath);

                                _actionQueueManager.TryToEnqueueItem(QueueAction.Download,
                                    Path.GetFileName(revInfo.FileName),
                                    fullPath,
                                    revInfo.FileId,
                                    new DateTime(revInfo.ServerLastModifiedTime, DateTimeKind.Utc),
                                    situation: "CleanLocalRevs");
                                
                                break;
                            }
                            default:
                            {
                                _logger.WriteLine(Severity.Debug, "Type not defined");
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e, "Could not complete build out of directory structure while down loading " + fullPath);
                    }
                }

                if (dirty)
                    _fileInfoRepository.Save(false);

                _logger.WriteLine(Severity.Debug, "End of other files");
            }
            catch (Exception e)
            {
                _logger.LogException(e, "Error cleaning data on OS");
            }
        }
#endif


        #endregion

        #region File Collection Proccessing

        private void AreFoldersUploaded(string folder, Dictionary<string, RevInfo> serverRevs, bool uploadNow,
            CancellationToken cancellationToken)
        {
            _logger.WriteLine(Severity.Need, "uploadFolders " + folder);

            // If the path is invalid, we cannot upload the folder
            if (IoUtils.IsPathTooLong(folder, _syncConfig.SyncLocation,new bool?(true)))
            return;

            bool oldFolder;
            var isCloud = false;
            if (folder.Length > _syncConfig.SyncLocation.Length + 1)
            {
                // only check legitimate top folders
                var folderRevInfoStylePath = _syncConfig.GetRevInfoStylePath(folder);
                if (serverRevs != null && serverRevs.ContainsKey(folderRevInfoStylePath))
                {
                    oldFolder = !serverRevs[folderRevInfoStylePath].Unchanged;
                    isCloud = serverRevs[folderRevInfoStylePath].ContinuousSync;
                }
                else
                {
                    oldFolder = true;
                }
            }
            else
            {
                oldFolder = true;
                isCloud = true;
            }


            if (!oldFolder)
                return;

            // only continue if uploadNow has been requested, or this folder is configured to always upload changes
            if (!uploadNow && !isCloud)
                return;

            try
            {
                foreach (var folderPath in IoUtils.GetSafeFolders(folder, SearchOption.TopDirectoryOnly, null))
                {
                    if (base.StopRequested)
                        return;

                    if (IoUtils.IsPathTooLong(folderPath, _syncConfig.SyncLocation, new bool?(true)))
                    {
                        if (!this.NotSyncableFiles.Contains(ReasonNotToSync.PATH_TOO_LONG, folderPath))
                        {
                            var parentPath = folderPath.Substring(0, folderPath.LastIndexOf(Path.DirectorySeparatorChar));
                            if (!this.NotSyncableFiles.Contains(ReasonNotToSync.PATH_TOO_LONG, parentPath))
                            {
                                _numberOfCharsAllowed?.Invoke(folderPath, folder, true);
                            }                          
                            this.NotSyncableFiles.AddOrUpdate(ReasonNotToSync.PATH_TOO_LONG, folderPath);
                        }
                        continue;
                    }

                    var excluded = IsExcluded(folderPath, false, serverRevs); // Name Based exclusions
                    if (excluded) // exclude setting name, path based
                        continue;

                    var modifiedFolderPath = _syncConfig.GetRevInfoStylePath(folderPath);

                    if (uploadNow || IsAutoSyncFolder(modifiedFolderPath, serverRevs))
                    {
                        if (serverRevs == null || !serverRevs.ContainsKey(modifiedFolderPath))
                        {
                            _logger.WriteLine(Severity.Need, "Need to Add Folder: " + modifiedFolderPath);

                            if (_fileInfoRepository.Contains(modifiedFolderPath, true))
                            {
                                var ri = _fileInfoRepository.GetRevInfo(modifiedFolderPath);

                                if (String.IsNullOrWhiteSpace(ri.FolderId))
                                { 
                                    _logger.WriteLine(Severity.Need, "Folder on local system, in local cache with folderId=0 or uploaded==false, but not on the server. Do nothing: " + modifiedFolderPath);
                                    if (ri.MessageDisplayCounter < 3)
                                    {
                                        ri.MessageDisplayCounter += 1;
                                    }
                                }
                                else
                                {
                                    var remoteRevInfo = FindFolderByIdInServerList(ri.FolderId);
                                    if (remoteRevInfo == null ||
                                        !remoteRevInfo.FolderName.Equals(ri.ServerFolderName, StringComparison.CurrentCulture))
                                    {
                                        _logger.WriteLine(Severity.Need, "Renamed on server, do not add Folder: " + modifiedFolderPath);
                                        continue;
                                    }

                                    _fileInfoRepository.Remove(modifiedFolderPath, true);
                                }
                            }
                            else
                            {
                                var parentRevInfoStylePath = _syncConfig.GetRevInfoStylePath(IoUtils.GetParentDirectoryPath(folderPath));

                                if (IsFolderSyncable(folderPath, serverRevs) && _fileInfoRepository.CanCreate(parentRevInfoStylePath))
                                {
                                    _actionQueueManager.TryToEnqueueItem(QueueAction.Create,
                                        Path.GetFileName(folderPath), /* Source File Path*/
                                        folderPath, /*Cloud Storage Path*/
                                        null,
                                        null,
                                        cancellationToken,
                                        null,
                                        "AreFoldersUploaded");
                                }
                                else
                                {
                                    _logger.WriteLine(Severity.Debug, "Not adding unsyncable folder: " + modifiedFolderPath);
                                }
                            }
                        }

                        AreFoldersUploaded(folderPath, serverRevs, uploadNow, cancellationToken);
                    }
                }
            }
            catch (UnauthorizedAccessException uae)
            {
                DisableWatchers(true);
                _logger.WriteLine(Severity.Debug, "Unable to retrieve directories from " + folder + ": " + uae.Message);
                EnableWatchers();
            }

            catch (DirectoryNotFoundException dnfe)
            {
                _logger.WriteLine(Severity.Debug, "Directory not found for " + folder + ": " + dnfe.Message);
            }
        }
        #endregion
    }
}
