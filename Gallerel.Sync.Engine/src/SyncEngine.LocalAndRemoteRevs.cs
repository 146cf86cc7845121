/*
 * Reconciles the local revision cache (_fileInfoRepository) with the server's revisions, which are
 * keyed by relative path. CleanLocalRevs walks the cached entries shortest path first. It queues
 * deletes for items the server knows but that are gone locally, and restores items that were
 * deleted while the top folder was not syncable. It also drops cache entries that the server lacks
 * and that no longer exist on disk, then saves the repository. ProcessRemoteRevs walks the server
 * entries folders first and, for each file in scope, chooses between a download, a conflict, a
 * rename, or only a refresh of lock and read-only state. Both methods share the cache, the action
 * queue manager and the downloader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.Common.Utilities;
using Gallerel.Utilities;
using Gallerel.Utilities.Threading;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        /// <summary>
        /// Cleans the local revisions held in the cache.
        /// For each cached item that also exists on the server but is missing locally, a delete is queued
        /// (or the item is restored if it was deleted during a non syncable state of the top folder).
        /// Cached items that do not exist on the server and are missing locally are removed from the cache.
        /// </summary>
        /// <returns></returns>
        private async Task CleanLocalRevs(
            
                Boolean uploadNow,
                Boolean downloadNow,
                Dictionary<String, RevInfo> revInfosFromServer,
            CancellationToken cancellationToken)
        {
            // Passed to Save at the end; it becomes true only when a restore clears an entry's
            // DeletedDuringUnsyncableState flag, not when entries are removed.
            Boolean removingFilesFromTheCache = false;
            _logger.WriteLine(Severity.Verbose, "Clean Local Revs");
            // Holds the path of a folder that the server reports as Unchanged, so that later
            // entries whose path contains it are skipped; an empty string means nothing is being
            // skipped.
            String pathToCancel = String.Empty;
            // Removals are collected here and applied after the loop, because removing from the
            // repository while enumerating its Values would invalidate the enumeration.
            List<RevInfo> revInfosToRemove = new List<RevInfo>();
            // Ordering by path length visits a folder before anything below it; for example "A"
            // (length 1) comes before "A/b.txt" (length 7), so pathToCancel is set before its
            // children are reached.
            foreach (RevInfo localRevInfo in _fileInfoRepository.Values.OrderBy(ri => ri.Path.Length))
            {
                if (IsInFolderToSync(localRevInfo, revInfosFromServer))
                {
                    // An entry is skipped when its path contains pathToCancel as a substring.
                    if ((pathToCancel.Length==0) || !localRevInfo.Path.Contains(pathToCancel))
                    {
                        // Any entry that does not match clears the marker, so the marker
                        // suppresses matching entries only until the next non-matching entry in
                        // length order.
                        pathToCancel = String.Empty;
                        // The server still has this item, so if it is missing on disk the local
                        // deletion is propagated, unless the item was lost while the top folder
                        // was unsyncable.
                        if (revInfosFromServer.ContainsKey(localRevInfo.Path))
                        {
                            RevInfo serverRevInfo = revInfosFromServer[localRevInfo.Path];
                            if (localRevInfo.IsFolder)
                            {
                                // Folders are acted on only when they sync continuously or an
                                // upload pass was requested; otherwise the continue below leaves
                                // them untouched.
                                if (localRevInfo.ContinuousSync || uploadNow)
                                {
                                    // A changed folder is checked for local deletion; an unchanged
                                    // one takes the else branch and becomes the skip marker for
                                    // its descendants.
                                    if (!serverRevInfo.Unchanged)
                                    {
                                        String pathToRemove = _syncConfig.GetFullPath(localRevInfo.Path);

                                        // A folder that already has a pending queue action is left
                                        // alone, so no second action is queued for the same path.
                                        if (!_actionQueueManager.IsInQueue(pathToRemove))
                                        {
                                            // The folder still exists locally, so there is nothing
                                            // to delete or restore.
                                            if (Directory.Exists(pathToRemove))
                                            {
                                                continue;
                                            }

                                            // The folder was removed while syncing was not
                                            // possible, so it is recreated locally instead of
                                            // having the deletion pushed to the server.
                                            if (localRevInfo.DeletedDuringUnsyncableState)
                                            {
                                                _logger.WriteLine(Severity.Debug, String.Format("Folder '{0}' was deleted during non syncable state of the top folder. Downloading folder...", pathToRemove));
                                                try
                                                {
                                                    // Watchers are disabled so that creating the
                                                    // directory is not picked up as a new local change;
                                                    // the finally block re-enables them even if creation
                                                    // throws.
                                                    DisableWatchers(true);
                                                    // The download events wrap the directory creation so
                                                    // that listeners see it as an ordinary download.
                                                    OnDownloadingNewFile(pathToRemove);
                                                    Directory.CreateDirectory(pathToRemove);
                                                    OnDownloadCompleted(pathToRemove);
                                                    localRevInfo.DeletedDuringUnsyncableState = false;
                                                    removingFilesFromTheCache = true; //saving of files information will take place
                                                    // This continue still runs the finally block before
                                                    // the next entry.
                                                    continue;
                                                }
                                                finally
                                                {
                                                    EnableWatchers();
                                                }
                                            }
                                            _logger.WriteLine(Severity.Debug, "Queueing folder to Delete: " + pathToRemove);
                                            // A folder delete is queued with a null name, whereas
                                            // a file delete below passes the file name.
                                            _actionQueueManager.TryToEnqueueItem(
                                            QueueAction.Delete, null,
                                            pathToRemove, null, null, cancellationToken, null, "CleanLocalRevs");
                                        }
                                    }
                                    else
                                    {
                                        // A server folder with no changes marks its subtree to be
                                        // skipped by the check at the top of the loop.
                                        pathToCancel = localRevInfo.Path;
                                    }
                                }
                                // Folders never reach the file branch, whatever the branch above
                                // decided.
                                continue; //for folders we can step further 
                            }
                            else
                            {
                                // The RevInfo overload of GetFullPath is used here, while the
                                // folder branch passes the relative path string.
                                String pathToRemoveFile = _syncConfig.GetFullPath(localRevInfo);
                                // A file with a pending queue action is left alone, so no
                                // duplicate delete is queued.
                                if (_actionQueueManager.IsInQueue(pathToRemoveFile))
                                {
                                    continue;
                                }
                                // The file is still on disk, so nothing was deleted locally.
                                if (FileExistChecker.IsExist(pathToRemoveFile))
                                {
                                    continue;
                                }

                                // Only a successful download clears the flag; on failure the flag
                                // stays set, so the next call takes this branch again instead of
                                // queueing a delete.
                                if (localRevInfo.DeletedDuringUnsyncableState)
                                {
                                    _logger.WriteLine(Severity.Debug, String.Format("File '{0}' was deleted during non syncable state of the top folder. Downloading file...", pathToRemoveFile));
                                    DownloadFileResult result = await Downloader.CreateLocal(
                                        localRevInfo,
                                        serverRevInfo,
                                        false, cancellationToken, true);
                                    if (result.IsDownloaded)
                                    {
                                        localRevInfo.DeletedDuringUnsyncableState = false;
                                        removingFilesFromTheCache = true; //saving of files information will take place
                                    }
                                    continue;
                                }

                                _logger.WriteLine(Severity.Debug, "Queueing file to Delete: " + pathToRemoveFile);
                                // Only the file-name part of the full path is passed as the item
                                // name for the delete action.
                                String fullName = Path.GetFileName(pathToRemoveFile);

                                _actionQueueManager.TryToEnqueueItem(
                                QueueAction.Delete, fullName,
                                pathToRemoveFile, null, null, cancellationToken, null,"CleanLocalRevs");
                                continue;
                            }

                        }
                        else
                        {
                            //this is a new file in cache
                            if (localRevInfo.ContinuousSync || downloadNow)
                            {
                                // The item is in the cache but not on the server; a cache entry
                                // with no local folder or file is dropped, and one whose item
                                // still exists locally is only logged and kept.
                                if (localRevInfo.IsFolder)
                                {
                                    String pathToTry = _syncConfig.GetFullPath(localRevInfo);
                                    if (!_actionQueueManager.IsInQueue(pathToTry))
                                    {
                                        if (!Directory.Exists(pathToTry))
                                        {
                                            revInfosToRemove.Add(localRevInfo);
                                        }
                                        else
                                        {
                                            _logger.WriteLine(Severity.Debug, "while cleaning -  Need to Add Folder: " + pathToTry);
                                        }
                                    }
                                }
                                else //not folder
                                {
                                    String pathToTry = _syncConfig.GetFullPath(localRevInfo);
                                    if (!_actionQueueManager.IsInQueue(pathToTry))
                                    {
                                        if (!File.Exists(pathToTry))
                                        {
                                            revInfosToRemove.Add(localRevInfo);
                                        }
                                        else
                                        {
                                            _logger.WriteLine(Severity.Debug, "while cleaning - Need to Add File: " + pathToTry);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Removals are applied only here, after enumeration has finished.
            foreach (RevInfo localRevInfo in revInfosToRemove)
            {
                _fileInfoRepository.Remove(localRevInfo.Path, true);
                _logger.WriteLine(Severity.Verbose, String.Format("Removing from the Cache: '{0}'",localRevInfo.Path));
            }
            // Save runs on every call; the flag only tells it whether a restore changed file
            // information.
            _fileInfoRepository.Save(removingFilesFromTheCache);
        }

        #region ProcessRemoteRevs

        /// <summary>
        /// True when the rev-info style path is the top folder named by the entry's key or value, or
        /// lies below it.
        /// </summary>
        private static bool IsInTopFolder(string revInfoStylePath, KeyValuePair<string, string> topFolderNames)
        {
            // Appending the separator to both sides makes the match cover whole path segments:
            // "Photos" becomes "Photos/", which does not start with "Photo/", while "Photo" and
            // "Photo/x" both start with "Photo/".
            var path = revInfoStylePath + RevInfoHelper.DirectorySeparatorChar;
            return path.StartsWith(topFolderNames.Key + RevInfoHelper.DirectorySeparatorChar, StringComparison.Ordinal) ||
                   path.StartsWith(topFolderNames.Value + RevInfoHelper.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies each server revision locally. A file found on disk is compared with the cache by
        /// timestamp, md5 and local write time. A missing file with a cached FileId is renamed, and
        /// other missing files are downloaded. The loop exits early once StopRequested is set.
        /// </summary>
        private async Task ProcessRemoteRevs(
            Dictionary<String, RevInfo> revInfosFromServer, Dictionary<string, string> unsyncableFolders, CancellationToken cancellationToken,
            Boolean downloadNow)
        {
            _logger.WriteLine(Severity.Verbose, "ProcessRemoteRevs");
            //we need to process folder revisions, before file revisions. To do that we order folders first
            foreach (RevInfo serverRevInfo in (from ri in revInfosFromServer.Values orderby ri.IsFolder descending select ri))
            {
                if (StopRequested)
                    break;

                var unsyncableChild = false;
                // An entry is excluded if it lies under the top folder named by either the key or
                // the value of any unsyncable folder pair.
                foreach (var unsyncableFolder in unsyncableFolders)
                {
                    // A path in the top folder named by the key or the value of an unsyncable
                    // folder entry is skipped.
                    if (IsInTopFolder(serverRevInfo.Path, unsyncableFolder))
                    {
                        unsyncableChild = true;
                        break;
                    }
                }

                if (unsyncableChild)
                {
                    continue;
                }

                // The shared-folder name is adjusted before the scope check, the cache lookup and
                // the path resolution that use this revision.
                if (serverRevInfo.IsTopShared)
                {
                    AdjustSharedFolderName(serverRevInfo);
                }

                if (!IsInFolderToSync(serverRevInfo, revInfosFromServer))
                    continue;

                if (!CanBeCreatedOnClient(serverRevInfo))
                {
                    continue;
                }

                _logger.WriteLine(
                    Severity.Verbose,
                    string.Format("ProcessRemoteRevs processing '{0}'", serverRevInfo.Path));

                // Cached metadata is refreshed before any decision about the file, so creator and
                // role always follow the server.
                if (this._fileInfoRepository.Contains(serverRevInfo.Path, true))
                {
                    var fileInfo = this._fileInfoRepository.GetRevInfo(serverRevInfo.Path);

                    fileInfo.Creator = serverRevInfo.Creator;
                    fileInfo.UserRole = serverRevInfo.UserRole;

                    // A cached folder with no FolderId, or a cached file with no FileId, is filled
                    // in completely from the server, with its message counter reset.
                    if (fileInfo.IsFolder && string.IsNullOrWhiteSpace(fileInfo.FolderId))
                    {
                        // Cached timestamps are kept in local time, so server timestamps are
                        // converted with ToLocalTime wherever they are stored or compared.
                        fileInfo.TimeStamp = serverRevInfo.TimeStamp.ToLocalTime();
                        fileInfo.FileId = serverRevInfo.FileId;
                        fileInfo.FolderId = serverRevInfo.FolderId;
                        fileInfo.IsFolder = serverRevInfo.IsFolder;
                        fileInfo.Path = serverRevInfo.Path;
                        fileInfo.ServerFolderName = serverRevInfo.ServerFolderName;
                        fileInfo.MessageDisplayCounter = 0;
                    }
                    else if (!fileInfo.IsFolder && string.IsNullOrWhiteSpace(fileInfo.FileId))
                    {
                        fileInfo.TimeStamp = serverRevInfo.TimeStamp.ToLocalTime();
                        fileInfo.FileId = serverRevInfo.FileId;
                        fileInfo.FolderId = serverRevInfo.FolderId;
                        fileInfo.IsFolder = serverRevInfo.IsFolder;
                        fileInfo.LockOwnerName = serverRevInfo.LockOwnerName;
                        fileInfo.LockOwnerId = serverRevInfo.LockOwnerId;
                        fileInfo.Path = serverRevInfo.Path;
                        fileInfo.ServerFolderName = serverRevInfo.ServerFolderName;
                        fileInfo.MessageDisplayCounter = 0;
                    }

                    //if lockOwnerId has been changed, but all other file properties were not changed
                    else if (!fileInfo.IsFolder && fileInfo.LockOwnerId != serverRevInfo.LockOwnerId)
                    {
                        fileInfo.LockOwnerId = serverRevInfo.LockOwnerId;
                        fileInfo.LockOwnerName = serverRevInfo.LockOwnerName;
                    }
                }

                // Folders are handed to ProcessFolder, and everything below applies to files only.
                if (serverRevInfo.IsFolder)
                {
                    ProcessFolder(serverRevInfo, downloadNow);
                    continue;
                }

                var fullPath = this._syncConfig.GetFullPath(serverRevInfo);

                // Files are downloaded or compared only when they sync continuously or a download
                // pass was requested.
                if ((!serverRevInfo.ContinuousSync && !downloadNow))
                {
                    continue;
                }
                _logger.WriteLine(Severity.Verbose, String.Format("Looking for file. full path = {0}, short path = {1}", fullPath, serverRevInfo.Path));

                string existingFullName;
                // FileExists also returns the name it found through existingFullName, which the
                // rename branch uses as the source path.
                var fileExists = Gallerel.Utilities.IoUtils.FileExists(fullPath, _logger, out existingFullName);

                if (fileExists) //file already exists on the local file system
                {

                    //if we have cached info for the file we are going to process, update it, otherwise it remains as it was
                    if (this._fileInfoRepository.Contains(serverRevInfo.Path, true))
                    {
                        var updateFileContent = false;
                        var localRevInfo = this._fileInfoRepository.GetRevInfo(serverRevInfo.Path);

                        _logger.WriteLine(
                            Severity.Verbose,
                            string.Format(
                                "'{0}' cache timeStamp '{1}', server timeStamp '{2}'",
                                serverRevInfo.Path,
                                localRevInfo.TimeStamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                serverRevInfo.TimeStamp.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")));

                        // Content is reconsidered only when the server time, in local time, is
                        // later than the cached one; for example, a cached 10:00 and a server
                        // 09:30 UTC seen in UTC+1 (10:30 local) qualifies.
                        if (localRevInfo.TimeStamp != serverRevInfo.TimeStamp &&
                            localRevInfo.TimeStamp < serverRevInfo.TimeStamp.ToLocalTime())
                        {
                            //timestamp changed, check whether the content (md5) did
                            if (!string.IsNullOrEmpty(serverRevInfo.Md5Sum))
                            {
                                var md5 = Cryptography.GetMd5(fullPath);
                                if (md5 != serverRevInfo.Md5Sum)
                                {
                                    _logger.WriteLine(Severity.Debug, string.Format("Local file hash '{0}' != server hash '{1}' - Update", md5, serverRevInfo.Md5Sum));
                                    updateFileContent = true;
                                }
                                else
                                {
                                    _logger.WriteLine(Severity.Debug, string.Format("ProcessRemoteRevs: Local file hash '{0}' == server hash '{1}' - No update", md5, serverRevInfo.Md5Sum));
                                    localRevInfo.TimeStamp = serverRevInfo.TimeStamp.ToLocalTime();
                                    localRevInfo.FileId = serverRevInfo.FileId;
                                    localRevInfo.FolderId = serverRevInfo.FolderId;
                                    localRevInfo.LockOwnerName = serverRevInfo.LockOwnerName;
                                    localRevInfo.LockOwnerId = serverRevInfo.LockOwnerId;
                                    localRevInfo.IsFolder = serverRevInfo.IsFolder;
                                    localRevInfo.Path = serverRevInfo.Path;
                                    localRevInfo.ServerFolderName = serverRevInfo.ServerFolderName;
                                }
                            }

                            // Reached with a newer server time when there was no hash or the hash
                            // differed; the local write time then decides between a conflict and a
                            // plain download.
                            if (localRevInfo.TimeStamp != serverRevInfo.TimeStamp &&
                                localRevInfo.TimeStamp < serverRevInfo.TimeStamp.ToLocalTime())
                            {
                                _logger.WriteLine(
                                    Severity.Verbose,
                                    string.Format(
                                        "'{0}' cache timeStamp '{1}' < server timeStamp '{2}'",
                                        serverRevInfo.Path,
                                        localRevInfo.TimeStamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                        serverRevInfo.TimeStamp.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")));

                                // LocalWriteTime is the write time recorded in the cache; a
                                // different current write time means the file was edited locally
                                // since then, while the server copy also changed.
                                var localFileInfo = new FileInfo(fullPath);

                                if (localRevInfo.LocalWriteTime != localFileInfo.LastWriteTime)
                                {
                                    var md5 = Cryptography.GetMd5(fullPath);

                                    var infoString = string.Format(
                                        "Conflict! The cache write time '{0}' doesn't match the local file write time '{1}' and the local file hash '{2}' doesn't match server hash '{3}'!",
                                        localRevInfo.LocalWriteTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                        localFileInfo.LastWriteTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                        md5,
                                        serverRevInfo.Md5Sum);

                                    // The size difference is added to the log only; it does not
                                    // affect the outcome.
                                    if (localFileInfo.Length != serverRevInfo.Size)
                                    {
                                        infoString += string.Format(" The local file size '{0}' doesn't match the server file size '{1}'", localFileInfo.Length, serverRevInfo.Size);
                                    }

                                    _logger.WriteLine(Severity.Critical, infoString);
                                    // A conflict never triggers a download; the local file is kept
                                    // until the conflict is resolved.
                                    updateFileContent = false;

                                    //if this version is not locked by other users
                                    if (!serverRevInfo.IsLockedByOtherUser(_syncConfig.User))
                                    {
                                        var conflictQueueItem = new ConflictQueueItem(localRevInfo, serverRevInfo,
                                            fullPath, localFileInfo.Length, localFileInfo.LastWriteTime);

                                        //method will return True only if conflictQueueItem was added into ActionQueue
                                        if (_actionQueueManager.AddConflict(conflictQueueItem))
                                        {
                                            _logger.WriteLine(Severity.Critical, "Need to show the conflict dialog!");
                                            _conflict?.Invoke(conflictQueueItem);
                                        }
                                        else
                                        {
                                            _logger.WriteLine(Severity.Verbose, "No need to show the conflict dialog. Already in the conflict list");
                                        }
                                    }
                                    else
                                    {
                                        _logger.WriteLine(Severity.Critical, "Do not show the conflict dialog - file was locked by another user");
                                    }
                                }
                                else
                                {
                                    _logger.WriteLine(
                                        Severity.Verbose,
                                        string.Format(
                                            "No Conflict: {0} localRevInfo.LocalWriteTime == fileInfo.LastWriteTime: {1} == {2}",
                                            localRevInfo.Path,
                                            localRevInfo.LocalWriteTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                            localFileInfo.LastWriteTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")));

                                    //local file was not changed since the last sync - take the version from the server
                                    updateFileContent = true;
                                }
                            }
                            else _logger.WriteLine(Severity.Verbose, string.Format(
                                "{0} cache timeStamp '{1}', server timeStamp '{2}'",
                                localRevInfo.Path,
                                localRevInfo.TimeStamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                serverRevInfo.TimeStamp.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")));

                            //we attempt to update file content (download and replace)
                            if (updateFileContent)
                            {
                                // Without enough free space in the sync folder or secure
                                // container, the listeners are notified and the file is skipped,
                                // with the cache left as it is.
                                if (!Gallerel.Utilities.IoUtils.IsAvailableDiskSpace(serverRevInfo.Size, _syncConfig.SyncFolder,
                                    _usersSignIns.IsCurrentLoginUsesSecureContainer(), _syncConfig.SecureContainerDrive, _usersSignIns.GetCurrentUserSignIn().ContainerPath,
                                    _scDrivePhysicalSize, false))
                                {
                                    _logger.WriteLine(Severity.Warning, "Not enough free space available ");
                                    _notEnoughFreeSpace?.Invoke(fullPath);
                                    continue;
                                }

                                //Stop the file If it is currently being downloaded so that it could be redownloaded
                                CheckForHoldingProcess(_syncConfig.GetFullPath(serverRevInfo), false);

                                //attempt to download an updated file content
                                await Downloader.CreateLocal(
                                    localRevInfo,
                                    serverRevInfo,
                                    true, cancellationToken, true);
                            }
                        }
                        //file is actual version, we save the latest info from server
                        else
                        {
                            // For a file that is already current, the lock owner is copied when
                            // another user holds the lock or the recorded owner differs.
                            if (
                                serverRevInfo.IsLockedByOtherUser(_syncConfig.User) ||
                                localRevInfo.LockOwnerId != serverRevInfo.LockOwnerId)
                            {
                                localRevInfo.LockOwnerId = serverRevInfo.LockOwnerId;
                                localRevInfo.LockOwnerName = serverRevInfo.LockOwnerName;
                            }
                            else _logger.WriteLine(Severity.Verbose, string.Format(
                                "'{0}' cache timeStamp '{1}', server timeStamp '{2}'",
                                serverRevInfo.Path,
                                localRevInfo.TimeStamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                serverRevInfo.TimeStamp.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff")));

                        }

                        //set read only if the file content is not updated
                        if (!updateFileContent)
                        {
                            SetReadOnlyAttributeForLockedFile(serverRevInfo);
                        }
                    }

                    //there is no file info for the file we just got from the server
                    //this is not updated file version
                    else
                    {
                        //a file locked by another user is set read only
                        if (serverRevInfo.IsLockedByOtherUser(_syncConfig.User))
                        {
                            SetReadOnlyAttributeForLockedFile(serverRevInfo);
                        }
                        else
                        {
                            HandleMissingCache(fullPath, serverRevInfo);
                        }
                    }
                }
                else
                {
                    // The file is missing at the server path; a cache entry with the same FileId
                    // means the file was renamed or moved on the server.
                    var renamedRevInfo = _fileInfoRepository.All.Values.FirstOrDefault(r => r.FileId == serverRevInfo.FileId);
                    if (renamedRevInfo != null)
                    {
                        // The cached path already matches, so the file was deleted locally; no
                        // download happens here, and CleanLocalRevs queues a delete for such
                        // cached server items.
                        if (renamedRevInfo.Path == serverRevInfo.Path) continue;

                        // existingFullName, when FileExists set it, takes precedence over the
                        // cached path as the rename source.
                        OnRenamingClientFile(existingFullName ?? renamedRevInfo.Path, serverRevInfo.Path);
                        var src = existingFullName ?? _syncConfig.GetFullPath(renamedRevInfo.Path);
                        var dest = _syncConfig.GetFullPath(serverRevInfo.Path);

                        // The local item is moved, then the cache entry is re-keyed to the server
                        // path and saved at once, so the cache matches the new location.
                        _actionQueueManager.RenameFolderOrFile(src, dest);
                        _fileInfoRepository.Remove(renamedRevInfo.Path, true);
                        _fileInfoRepository.SetRevInfo(serverRevInfo.Path, serverRevInfo);
                        _fileInfoRepository.Save(true);
                        OnRenameCompleted(existingFullName ?? renamedRevInfo.Path, serverRevInfo.Path, string.Empty);

                    }
                    else
                    {
                        // The same free-space check runs before a brand-new file is downloaded.
                        if (!Gallerel.Utilities.IoUtils.IsAvailableDiskSpace(serverRevInfo.Size, _syncConfig.SyncFolder,
                            _usersSignIns.IsCurrentLoginUsesSecureContainer(), _syncConfig.SecureContainerDrive,
                            _usersSignIns.GetCurrentUserSignIn().ContainerPath,
                            _scDrivePhysicalSize, false))
                        {
                            _logger.WriteLine(Severity.Warning, "Not enough free space available ");
                            _notEnoughFreeSpace?.Invoke(fullPath);
                            continue;
                        }

                        // A null local revision tells CreateLocal there is no cached entry for
                        // this file.
                        DownloadFileResult result = await Downloader.CreateLocal(
                            null,
                            serverRevInfo,
                            false, cancellationToken, true);

                        // A failed download completes the pending stop source, if there is one,
                        // with true.
                        if (!result.IsDownloaded && _stopSyncTaskSource != null)
                        {
                            _stopSyncTaskSource.TrySetResult(true);
                        }
                    }
                }
            }

        }

        #endregion
    }
}
