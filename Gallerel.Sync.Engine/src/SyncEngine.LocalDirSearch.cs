using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        private void LocalDirSearch(string folder, Dictionary<string, RevInfo> serverRevs, bool uploadNow,
            CancellationToken cancellationToken, Dictionary<string, string> unsyncableFolders)
        {
            _logger.WriteLine(Severity.Information, "localDirSearch " + folder);

            //non-shared file, check if folder is too long
            // Path check is for client only files such as Outlook Secure Attachments
            if (IoUtils.IsPathTooLong(folder, _syncConfig.SyncLocation, true))
            {
                return;
            }

            // see if we have info from the server (which may be a root folder, technically)
            var continuousSync = false;
            bool refreshFolder;
            string foldername;
            if (folder.Length > (_syncConfig.SyncLocation + Path.DirectorySeparatorChar).Length)
            {
                foldername = _syncConfig.GetRevInfoStylePath(folder);
                if (serverRevs != null && serverRevs.ContainsKey(foldername))
                {
                    refreshFolder = !serverRevs[foldername].Unchanged;
                    continuousSync = serverRevs[foldername].ContinuousSync;
                }
                else
                {
                    refreshFolder = true;
                    var parent = _fileInfoRepository.GetParentRevInfo(foldername);
                    if (parent != null)
                    {
                        continuousSync = parent.ContinuousSync;
                    }
                }
            }
            else
            {
                refreshFolder = true;
                continuousSync = true;
            }

            // refreshFolder is there to make sure the web crawling is done once for every refresh
            if (!refreshFolder)
            {
                _logger.WriteLine(Severity.Debug, "[localDirSearch] Don't check folder it is unchanged");
                return;
            }

            // uploadNow tells us to go through all of the items 
            // regardless of whether or not the parent has continuous sync (for refresh)
            if (!uploadNow && !continuousSync) return;

            // are there files?
            try
            {
                var dirFiles = new DirectoryInfo(folder);
                var filesList = from file in dirFiles.EnumerateFiles()
                                select new System.IO.FileInfo(file.FullName);

                // Files are visited smallest first, so small files reach the queue before large
                // ones during the scan.
                foreach (var fileInfo in filesList.OrderBy(f => f.Length))
                {
                    if (StopRequested)
                    {
                        return;
                    }

                    string riPath = _syncConfig.GetRevInfoStylePath(fileInfo.FullName);
                    bool skip = false;

                    // The file is skipped if its cache-style path lies in the top folder named by
                    // the key or the value of any unsyncable-folder entry.
                    foreach (KeyValuePair<string, string> unsyncableFolder in unsyncableFolders)
                    {
                        if (IsInTopFolder(riPath, unsyncableFolder))
                        {
                            skip = true;
                            break;
                        }
                    }

                    // check if the file is excluded
                    if (skip || IsExcluded(fileInfo.FullName, false, serverRevs)) continue;

                    // files that are not known to the server
                    if (serverRevs == null || !serverRevs.Keys.Any(key => key.Equals(riPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        // check if the cache file exists
                        if (_fileInfoRepository.Contains(riPath, true))
                        {
                            var devRevInfo = _fileInfoRepository.GetRevInfo(riPath);

                            // A cache record with no FileId was never fully uploaded, so it is not
                            // queued again here. MessageDisplayCounter goes up by one on each pass
                            // until it reaches 3; after that the file is only skipped, and the
                            // counter stays at 3.
                            if (String.IsNullOrWhiteSpace(devRevInfo.FileId))
                            {
                                _logger.WriteLine(Severity.Debug,"File on local system, in local cache with fileId=0 or uploaded==false, but not on the server. Do nothing: " +
                                    riPath);
                                if (devRevInfo.MessageDisplayCounter >= 3)
                                {
                                    // It means that we were checking this file too many times, but have not uploaded it for an unknown reason.
                                    // We need to skip this file.
                                    continue;
                                }
                                else
                                {
                                    devRevInfo.MessageDisplayCounter++;
                                    continue;
                                }
                            }

                            // The record is only dropped and re-queued when its folder is still on
                            // the server under the same name. If the folder is missing or was
                            // renamed, the file is left alone.
                            var folderRevInfo = FindFolderByIdInServerList(devRevInfo.FolderId);

                            // not in a deleted folder, so delete it and re-add it
                            if (folderRevInfo == null || !folderRevInfo.FolderName.Equals(devRevInfo.ServerFolderName, StringComparison.CurrentCulture)) continue;
                            _fileInfoRepository.Remove(riPath,true);
                            _logger.WriteLine(Severity.Information, "Need to (re)Add File: " + riPath);
                            if (!IsFolderSyncable(folder, serverRevs) || NotSyncableFiles.Contains(fileInfo.FullName))
                            {
                                // continue search: 
                                continue;
                            }

                            _actionQueueManager.TryToEnqueueItem(QueueAction.Create, Path.GetFileName(fileInfo.FullName),
                                fileInfo.FullName, null, null, cancellationToken, null, "LocalDirSearch");
                        }
                        else
                        {

                            _logger.WriteLine(Severity.Information, "Need to Add File: " + riPath);
                            if (!IsFolderSyncable(folder, serverRevs) || NotSyncableFiles.Contains(fileInfo.FullName))
                            {
                                // continue search: 
                                continue;
                            }

                            _actionQueueManager.TryToEnqueueItem(QueueAction.Create, Path.GetFileName(fileInfo.FullName),
                                fileInfo.FullName, null, null, cancellationToken, null, "LocalDirSearch");
                        }
                        continue;
                    }

                    // serverRevs cannot be null at this point, because the null case already took
                    // the branch above. First() cannot throw either, since the same
                    // case-insensitive match was found there.
                    RevInfo serverRevInfo = serverRevs?.Where(i => i.Key.Equals(riPath, StringComparison.OrdinalIgnoreCase)).First().Value;

                    if (serverRevInfo == null)
                    {
                        continue;
                    }

                    if (_fileInfoRepository.Contains(riPath, false))
                    {
                        // The cache may hold this path under a different casing. In that case the
                        // record is moved to the exact-case key, so the later lookups by riPath
                        // find it.
                        string existingCacheRISourcePath = _fileInfoRepository.All.Keys.First(key => key.Equals(riPath, StringComparison.OrdinalIgnoreCase));

                        if (existingCacheRISourcePath != riPath)
                        {
                            RevInfo existingCacheRI = _fileInfoRepository.GetRevInfo(existingCacheRISourcePath);
                            _fileInfoRepository.Remove(existingCacheRISourcePath, true);
                            _fileInfoRepository.Add(riPath, existingCacheRI);
                        }

                        var cacheRI = _fileInfoRepository.GetRevInfo(riPath);

                        // The MD5 hash is computed only when the write time differs from the
                        // cached one, because hashing every file on each scan would be costly.
                        if (cacheRI.LocalWriteTime != fileInfo.LastWriteTime)
                        {
                            
                            var md5duetime = Cryptography.GetMd5(fileInfo.FullName);

                            // Any missing hash, on either the cache side or the server side, is
                            // treated like a content change. Only matching server and local hashes
                            // lead to the write-time-only branch below.
                            if (cacheRI.Md5Sum == null || serverRevInfo.Md5Sum == null || serverRevInfo.Md5Sum != md5duetime)
                            {
                                _logger.WriteLine(Severity.Information, $"Different server & local MD5 for '{serverRevInfo.Path}'");
                                _logger.WriteLine(Severity.Information, $"'{cacheRI.Path}': cache timeStamp '{cacheRI.TimeStamp:yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff}', server timeStamp '{serverRevInfo.TimeStamp.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff}'");

                                // The cached TimeStamp is local time and the server TimeStamp is
                                // converted to local time before comparing. A newer server version
                                // together with a local edit is a conflict. Otherwise the local
                                // edit is queued as an Update.
                                if (cacheRI.TimeStamp != serverRevInfo.TimeStamp && cacheRI.TimeStamp < serverRevInfo.TimeStamp.ToLocalTime())
                                {
                                    // This always holds here, because the outer branch already
                                    // required the write times to differ. So the "No Conflict" log
                                    // below is never reached from this path.
                                    if (cacheRI.LocalWriteTime != fileInfo.LastWriteTime)
                                    {
                                        // Determine if this a duplicate conflict
                                        var md5duetime2 = Cryptography.GetMd5(fileInfo.FullName);
                                        var outstr = string.Format(
                                            "Conflict! The cache write time '{0}' doesn't match the local file write time '{1}' and the local file hash '{2}' doesn't match server hash '{3}'!",
                                            cacheRI.LocalWriteTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                            fileInfo.LastWriteTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff"),
                                            md5duetime2, serverRevInfo.Md5Sum);
                                        if (fileInfo.Length != serverRevInfo.Size)
                                        {
                                            outstr += string.Format(
                                                " The local file size '{0}' doesn't match the server file size '{1}'",
                                                fileInfo.Length, serverRevInfo.Size);
                                        }
                                        _logger.WriteLine(Severity.Error, outstr);
                                        // Conflicts on files locked by another user are only
                                        // logged. No conflict item is recorded and no dialog is
                                        // raised.
                                        if (!serverRevInfo.IsLockedByOtherUser(_syncConfig.User))
                                        {
                                            // saving information about conflict for further processing
                                            var conflict = new ConflictQueueItem(cacheRI, serverRevInfo, fileInfo.FullName, fileInfo.Length, fileInfo.LastWriteTime);
                                            // The dialog is raised only when AddConflict returns
                                            // true. The log lines show that false means the
                                            // conflict is already in the conflict list.
                                            var duplicateConflict = _actionQueueManager.AddConflict(conflict);
                                            if (duplicateConflict)
                                            {
                                                _logger.WriteLine(Severity.Error, "Need to show the conflict dialog!");
                                                _conflict?.Invoke(conflict);
                                            }
                                            else
                                            {
                                                _logger.WriteLine(Severity.Information,
                                                    "No need to show the conflict dialog. Already in the conflict list");
                                            }
                                        }
                                        else
                                        {
                                            _logger.WriteLine(Severity.Error,
                                                "Do not show the conflict dialog - file was locked by another user");
                                        }
                                    }
                                    else
                                    {
                                        _logger.WriteLine(Severity.Information,
                                            $"No Conflict: {cacheRI.Path} localRev.LocalWriteTime == fileInfo.LastWriteTime: {cacheRI.LocalWriteTime:yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff} == {fileInfo.LastWriteTime:yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff}");
                                    }
                                }
                                else
                                {
                                    _logger.WriteLine(Severity.Debug, "New version of the local file: '" + fileInfo +
                                                                      "' local: " + cacheRI.LocalWriteTime +
                                                                      "' server: " + fileInfo.LastWriteTime);
                                    // queue a file update on the server
                                    if (IsFolderSyncable(folder, serverRevs))
                                        _actionQueueManager.TryToEnqueueItem(QueueAction.Update, Path.GetFileName(fileInfo.FullName),
                                        fileInfo.FullName, null, null, cancellationToken, md5duetime, "LocalDirSearch");
                                }
                            }
                            // This is an exceptional case of Windows' Last Modified Date being changed without a change to the document itself.
                            // It occurs when a newly added file is opened by an application that has the file locked open with FileAccess.ReadWrite access
                            // Such a file has virtually no chance to be udated on the server.
                            // Otherwise (serverFileRev.Md5Sum == null), it would be uploaded within the previous condition check branch.
                            // P.S> It is not real "no conflict" situation. Only the file in the queue can be here and it will be processed by the queue.
                            else if (serverRevInfo.Md5Sum != null && serverRevInfo.Md5Sum == md5duetime)
                            {
                                // The content matches the server, so only the cached write time is
                                // moved forward. This stops the same file being hashed again on
                                // every scan.
                                cacheRI.LocalWriteTime = fileInfo.LastWriteTime;
                            }
                        }
                        // Check for filesystem changes
                        if(0 == cacheRI.FileSystemId)
                            cacheRI.FileSystemId = IoUtils.GetOSFileSystemId(fileInfo.FullName, false);
                    }
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                // Watchers are switched off while the access error is logged and switched back on
                // afterwards. A failure in the file loop does not stop the subfolder loop below.
                DisableWatchers(true);
                _logger.LogException(exception, "Unable to retrieve files from " + folder);
                _logger.WriteLine(Severity.Debug, "Unable to retrieve files from " + folder + ": " + exception.Message);
                EnableWatchers();
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "Unable to retrieve files from " + folder);
            }

            // are there folders in this dir?
            try
            {
                foreach (var folderPath in IoUtils.GetSafeFolders(folder, SearchOption.TopDirectoryOnly))
                {
                    if (StopRequested)
                    {
                        return;
                    }

                    // check if the subfolder is excluded
                    if (IsExcluded(folderPath, false, serverRevs)) continue;

                    string subfolder = _syncConfig.GetRevInfoStylePath(folderPath);

                    // Check for filesystem changes
                    if (_fileInfoRepository.Contains(subfolder, true))
                    {
                        RevInfo localRev = _fileInfoRepository.GetRevInfo(subfolder);
                        if (0 == localRev.FileSystemId)
                            localRev.FileSystemId = IoUtils.GetOSFileSystemId(folderPath, true);
                    }


                    // The walk goes into a subfolder only on a full refresh or when the subfolder
                    // is auto-sync. Each recursive call checks path length, the unchanged state
                    // and continuous sync again.
                    if (uploadNow || IsAutoSyncFolder(subfolder, serverRevs))
                    {
                        // A subfolder that the server does not know is queued as a Create. This
                        // mirrors the file handling above, including the rule for records that
                        // have an empty FolderId.
                        if (serverRevs == null || !serverRevs.ContainsKey(subfolder))
                        {
                            _logger.WriteLine(Severity.Information, "Need to Add Folder: " + subfolder);

                            if (_fileInfoRepository.Contains(subfolder, true))
                            {
                                var revInfo = _fileInfoRepository.GetRevInfo(subfolder);

                                if (string.IsNullOrEmpty(revInfo.FolderId))
                                {
                                    _logger.WriteLine(Severity.Information,
                                        $"Folder on local system, in local cache with folderId=0 or uploaded==false, but not on the server. Do nothing: {subfolder}");
                                }
                                else
                                {
                                    var folderRevInfo = FindFolderByIdInServerList(revInfo.FolderId);

                                    // not in a deleted folder, so delete it and re-add it
                                    if (folderRevInfo == null || !folderRevInfo.FolderName.Equals(revInfo.ServerFolderName, StringComparison.CurrentCulture)) continue;
                                    _fileInfoRepository.Remove(subfolder, true);
                                    _logger.WriteLine(Severity.Information, "Need to (re)Add Folder: " + subfolder);

                                    if (IsFolderSyncable(folderPath, serverRevs))
                                    {
                                        _actionQueueManager.TryToEnqueueItem(QueueAction.Create, Path.GetFileName(folderPath), folderPath, null,
                                            null, cancellationToken, null, "LocalDirSearch");
                                    }
                                }
                            }
                            else if (IsFolderSyncable(folderPath, serverRevs))
                            {
                                _actionQueueManager.TryToEnqueueItem(QueueAction.Create, Path.GetFileName(folderPath), folderPath, null, null,
                                    cancellationToken, null, "LocalDirSearch");
                            }
                            else
                            {
                                _logger.WriteLine(Severity.Debug, "Not adding unsyncable folder: " + subfolder);
                            }
                        }
                        // The recursion runs even for subfolders that the server already knows, so
                        // their contents are still compared.
                        LocalDirSearch(folderPath, serverRevs, uploadNow, cancellationToken, unsyncableFolders);
                    }
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                DisableWatchers(true);
                _logger.LogException(exception, "Unable to retrieve directories from " + folder + ": ");
                EnableWatchers();
            }
            catch (DirectoryNotFoundException exception)
            {
                _logger.LogException(exception, "Directory not found for " + folder + ": ");
            }
        }


#if OLDER_COPY
        private async Task ProcessRemoteRevs(Dictionary<string, RevInfo> revInfosFromServer,
            CancellationToken cancellationToken, bool downloadNow, Dictionary<string, string> unsyncableFolders)
        {
            try
            {
                // Items are taken in ascending ParentCount order, so parents are handled before
                // their children. This way a folder exists before its files are copied into it.
                foreach (var serverRevInfo in revInfosFromServer.Values.OrderBy(r => r.ParentCount))
                {
                    // check if this item needs to be synced locally
                    var syncable = IsFolderSyncable(serverRevInfo.Path, revInfosFromServer);
                    // AND do not add this item while a search is in progress
                    if (syncable)
                    {
                        // Shared folder parent changed. Changing the corresponding shared folder name 
                        // to save information about the parent is a good practice though there is no need to do it
                        // We catch here the moment when the shared folder is moved for all clients, including the client which has moved it.
                        // That also should change the folder name in the cache.xml and folders.xml. Otherwise, we see a conflict during syncing
                        if (serverRevInfo.FolderPermission.Shared != -1)
                        {
                            var res = AdjustSharedFolderName(serverRevInfo);
                            // If the shared folder could not be renamed, the cache keys would no
                            // longer match the server, so the item is skipped.
                            if (!res)
                            {
                                // skip this item cause a folder can't be renamed, so cache keys wont match server, causing unwanted local/cloud duplicates
                                continue;
                            }

                        }

                        if (!CanBeCreatedOnClient(serverRevInfo))
                        {
                            continue;
                        }

                        // Ok, the item can be synced, adding it
                        _downloadingNewFile(serverRevInfo.Path);

                        if (serverRevInfo.IsFolder)
                        {
                            ProcessFolder(serverRevInfo, downloadNow);
                        }
                        else
                        {
                            var fileInfo = new FileInfo(_syncConfig.GetFullPath(serverRevInfo.Path));
                            var fileInfoExists = fileInfo.Exists;
                            // For an item that is already cached, the cached LocalWriteTime is
                            // copied onto the server record. The comparison below then tests the
                            // real file against the last synced write time.
                            if (_fileInfoRepository.Contains(serverRevInfo.Path, true))
                            {
                                serverRevInfo.LocalWriteTime =
                                    _fileInfoRepository.GetRevInfo(serverRevInfo.Path).LocalWriteTime;
                            }

                            // If we have cache files, downloadNow is true, or we don't have the file,
                            // continue. Otherwise, error.
                            if (_fileInfoRepository.Contains(serverRevInfo.Path, true) ||
                                (serverRevInfo.ContinuousSync || downloadNow))
                            {
                                bool serverFileHasChanged = true;

                                if (_fileInfoRepository.Contains(serverRevInfo.Path, true) && serverRevInfo.LocalWriteTime != fileInfo.LastWriteTime)
                                {
                                    _logger.WriteLine(Severity.Information, $"Conflict found: localwritetime={serverRevInfo.LocalWriteTime}, file write time={fileInfo.LastWriteTime}.");
                                    
                                    // A locked local file cannot be compared or replaced, so it is
                                    // left for a later pass.
                                    if (File.Exists(fileInfo.FullName) && IoUtils.IsFileLocked(fileInfo.FullName))
                                    {
                                        // Can't do anything with locked file
                                        continue;
                                    }

                                    // Comparing Md5 Sums to determine if it a really conflict
                                    var md5 = Cryptography.GetMd5(fileInfo.FullName);
                                    if (md5 == null)
                                    {
                                        // Can't compare files
                                        _logger.WriteLine(Severity.Error, "MD5 sum calculation problem");
                                        continue;
                                    }

                                    // If the server has no hash, or the hashes match,
                                    // serverFileHasChanged stays true. Otherwise a download
                                    // happens only when the server TimeStamp is newer than the
                                    // cached one, converted to UTC.
                                    if (serverRevInfo.Md5Sum == null ||
                                        serverRevInfo.Md5Sum == md5)
                                    {
                                        _logger.WriteLine(Severity.Information, $"Local and server files are the same");
                                    }
                                    else
                                    {
                                        serverFileHasChanged = serverRevInfo.TimeStamp > _fileInfoRepository.GetRevInfo(serverRevInfo.Path).TimeStamp.ToUniversalTime();                                     
                                    }
                                }

                                // check to see if the file info is valid, in the cache, and wasn't 
                                // updated by the user/had a conflict
                                // Or if the file was added locally as a server file, but both files modified - in both cases, check whether file was deleted on the server
                                if (!_fileInfoRepository.Contains(serverRevInfo.Path, true))
                                {
                                    _fileInfoRepository.Add(serverRevInfo.Path, serverRevInfo);
                                }

                                // The file is downloaded when it is missing locally or the cached
                                // TimeStamp differs from the server. Otherwise only the hash is
                                // checked.
                                if (!fileInfoExists || _fileInfoRepository.GetRevInfo(serverRevInfo.Path).TimeStamp != serverRevInfo.TimeStamp)
                                {
                                    _logger.WriteLine(
                                        Severity.Information, "File cache info update for " +
                                                              serverRevInfo.Path);
                                    // Update the local write time to match the server
                                    serverRevInfo.LocalWriteTime = serverRevInfo.TimeStamp.ToLocalTime();
                                    // Check all paths
                                    var pathroot = _syncConfig.SyncLocation + Path.DirectorySeparatorChar;


                                    if (serverFileHasChanged)
                                    {
                                        // Check that we got the folder name right.
                                        var revinfo = _fileInfoRepository.GetRevInfo(serverRevInfo.Path);
                                        // The expected path is rebuilt from the sync root, the
                                        // server folder name and the item name. If it does not
                                        // match the cached Path, the cached ServerFolderName is
                                        // replaced with the server's value.
                                        if (pathroot + revinfo.ServerFolderName + "\\" +
                                            revinfo.Name != revinfo.Path)
                                        {
                                            revinfo.ServerFolderName =
                                                serverRevInfo.ServerFolderName;
                                        }

                                        // Add a new item
                                        await CopyLatestFileFromServer(serverRevInfo.Path, cancellationToken);
                                    }
                                }
                                else
                                {
                                    // Same TimeStamp but different content means the user changed
                                    // the file locally after it was created. The file is left
                                    // untouched and is also not given the read-only attribute
                                    // check.
                                    if(SyncUtils.IsMd5Different(_syncConfig.GetFullPath(serverRevInfo), serverRevInfo.Md5Sum))
                                    {
                                        _logger.WriteLine(Severity.Information, $"'{serverRevInfo.Path}' local Md5Sum doesn't match the server one");
                                        _logger.WriteLine(Severity.Information, $"Ignoring the file '{serverRevInfo.Path}'");
                                        // this region is reached when user modifies a file locally within 2 seconds of creation using a different
                                        // application like in multifile-test-2, Word to txt in 2 seconds
                                        // skip this item cause a file can't be updated because of file change on the client,
                                        // continue to next item
                                        continue;
                                    }
                                }

                                _logger.WriteLine(Severity.Information, "Checking for ReadOnly attribute for the file: " + fileInfo.FullName);
                                SetReadOnlyAttributeForLockedFile(serverRevInfo);
                            }
                        }
                    }
                }
                // The UI status is refreshed once after all items are handled. An exception inside
                // the loop skips this step, because the catch only logs.
                await _actionQueueManager.ShowStatusUpdateToUiOnQueueStatusChange();
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "Error entering items in ProcessRemoteRevs: " + exception.Message);
            }
        }
#endif

        private bool AdjustSharedFolderName(RevInfo serverRevInfo)
        {
            var res = true;

            // Telling the client that the shared folder has been renamed
            var sameFolderRevInfo = _fileInfoRepository.All.Values.FirstOrDefault(ri => ri.FolderId == serverRevInfo.FolderId);

            if (sameFolderRevInfo != null)
            {
                // Only the part of the path from SharedByLeft onward is compared. When either path
                // lacks that marker, nothing is changed and the method returns true.
                var pos1 = serverRevInfo.Path.IndexOf(_syncConfig.SharedByLeft, StringComparison.Ordinal);
                var pos2 = sameFolderRevInfo.Path.IndexOf(_syncConfig.SharedByLeft, StringComparison.Ordinal);

                if (pos1 != -1 && pos2 != -1)
                {
                    var newServerParent = serverRevInfo.Path.Substring(pos1, serverRevInfo.Path.Length - pos1);
                    var oldClientParent = sameFolderRevInfo.Path.Substring(pos2, sameFolderRevInfo.Path.Length - pos2);

                    if (newServerParent != oldClientParent)
                    {
                        var oldPath = sameFolderRevInfo.Path;
                        var newPath = oldPath.Replace(oldClientParent, newServerParent);
                        res = RenameFolderWithoutWatchers(_syncConfig.GetFullPath(oldPath), _syncConfig.GetFullPath(newPath));

                        if (res)
                        {
                            // The cache keys and the FoldersToSync entry are renamed only after
                            // the rename on disk succeeded. On failure the method returns false
                            // and the cache is left as it was.
                            sameFolderRevInfo.Path = sameFolderRevInfo.Path.Replace(oldClientParent, newServerParent);
                            _fileInfoRepository.AdjustKeysOnRename(oldPath, sameFolderRevInfo.Path, string.Empty, string.Empty, null);
                            _fileInfoRepository.Save(true);
                            var folderToSync = _foldersToSync.GetFolderToSync(oldPath);
                            if (folderToSync != null)
                            {
                                folderToSync.Name = sameFolderRevInfo.Path;
                                _foldersToSync.Save();
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns true only when the file exists and is locked. Failing to read the name of the
        /// holding process does not change the result; the name is then passed on as an empty
        /// string.
        /// </summary>
        internal bool CheckForHoldingProcess(string fullPath, bool notifyUser = true)
        {
            var result = false;
            try
            {
                if (File.Exists(fullPath) && IoUtils.IsFileLocked(fullPath))
                {
                    result = true;
                    var holdingProcess = string.Empty;
                    try
                    {
                        holdingProcess = IoUtils.GetProcessesHoldingFile(fullPath).FirstOrDefault();
                    }
                    catch (Exception exc)
                    {
                        _logger.WriteLine(Severity.Error, $"Non-critical exception during obtaining process name: {exc.Message}");
                    }
                    if (notifyUser)
                    {
                        _processHoldsFile?.Invoke(fullPath, holdingProcess);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "Exception during obtaining holding processes:");
            }
            return result;
        }

        private bool CanRenamedFolderOnServerBeCreatedOnClient(string name, string oldName)
        {
            try
            {

                string invalidChars;
                char[] invalidCharList;
                if (PathHasInvalidChars(name, out invalidChars, out invalidCharList))
                {
                    _logger.WriteLine(Severity.Warning,$"Not syncing: Invalid characters found: {name}");
                    _renamedFolderOnServerWithInvalidCharacters?.Invoke(name, oldName, invalidCharList);
                    return false;
                }

                char invalidTrimChar;
                if (PathHasInvalidTrimChar(true, name, out invalidTrimChar))
                {
                    _logger.WriteLine(Severity.Warning,$"Not syncing: Disallowed Trailing characters found on the Server : {name}");
                    _renamedFolderOnServerWithInvalidTrailingCharacter?.Invoke(name, oldName, invalidTrimChar);
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "Exception in the CanRenamedFolderOnServerBeCreatedOnClient! Returning false.");
                return false;
            }
        }

        private bool CanBeCreatedOnClient(RevInfo serverRevInfo)
        {
            try
            {
                // The item's not-syncable entry is refreshed before the checks below. An invalid
                // name or an over-long path then adds it back with its reason.
                AddOrRemoveFromNotSyncableList(serverRevInfo, false);
                if (!serverRevInfo.CanBeCreatedOnClient)
                {
                    return false;
                }

                // determine if there are bad paths
                // check for invalid characters
                string invalidChars;
                char[] invalidCharList;
                char invalidTrimChar = '\0';
                if (PathHasInvalidChars(serverRevInfo.Path, out invalidChars, out invalidCharList) ||
                    PathHasInvalidTrimChar(serverRevInfo.IsFolder, serverRevInfo.Path, out invalidTrimChar))
                {
                    // The user is told only once per path, because later passes find the path
                    // already in NotSyncableFiles and skip the notice. The method still returns
                    // false on every pass.
                    if (!NotSyncableFiles.Contains(serverRevInfo.Path))
                    {
                        // This builds a comma-separated list of the invalid characters, with the
                        // bad trailing character added in quotes. The last comma is then removed,
                        // so "a,b," becomes "a,b".
                        string invalidCharactersToDisplay = string.Empty;
                        if (invalidCharList != null)
                        {
                            invalidCharactersToDisplay = invalidCharList.ToCommaSeparatedString(true) + ",";
                        }
                        if (invalidTrimChar != '\0')
                        {
                            invalidCharactersToDisplay += "'" + invalidTrimChar + "',";
                        }
                        if (invalidCharactersToDisplay.Length > 0)
                        {
                            invalidCharactersToDisplay = invalidCharactersToDisplay.Substring(0,
                                invalidCharactersToDisplay.Length - 1);
                        }
                        _invalidCharacters?.Invoke(serverRevInfo.Path,
                            invalidCharactersToDisplay);
                        NotSyncableFiles.AddOrUpdate(ReasonNotToSync.InvalidName, serverRevInfo.Path);
                        _logger.WriteLine(Severity.Debug,
                            $"Not syncing: Invalid characters found: {serverRevInfo.Path}");
                    }
                    return false;
                }

                // check for path too long
                var fullPath = _syncConfig.GetFullPath(serverRevInfo);
                if (IoUtils.IsPathTooLong(fullPath, _syncConfig.SyncLocation, serverRevInfo.IsFolder))
                {
                    if (!NotSyncableFiles.Contains(fullPath))
                    {
                        _logger.WriteLine(Severity.Debug,
                            $"The server path '{fullPath}' is too long to be saved on the client");
                        // When the parent folder is already in NotSyncableFiles, the user is not
                        // notified about this child. The child is still recorded as PathTooLong.
                        var folderName = fullPath.Substring(0, fullPath.LastIndexOf(Path.DirectorySeparatorChar));
                        if (!NotSyncableFiles.Contains(folderName))
                        {
                            _numberOfCharsAllowed?.Invoke(fullPath, serverRevInfo.Path, serverRevInfo.IsFolder);
                        }
                        NotSyncableFiles.AddOrUpdate(ReasonNotToSync.PathTooLong, fullPath);
                    }
                    return false;
                }
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, "Exception in the CanBeCreatedOnClient! Returning false.");
                return false;
            }
            return true;
        }

        private void ProcessFolder(RevInfo revInfo, bool downloadNow)
        {
            var path = _syncConfig.GetFullPath(revInfo);

            // A cached folder is only updated in the cache and is not created again. A folder that
            // is not cached is created only under continuous sync or an explicit download.
            if (_fileInfoRepository.Contains(revInfo.Path, true))
            {
                if (Directory.Exists(path) && _fileInfoRepository.GetRevInfo(revInfo.Path).TimeStamp != revInfo.TimeStamp)
                {
                    _logger.WriteLine(Severity.Information, "Folder has been updated");
                    _fileInfoRepository.SetRevInfo(revInfo.Path, revInfo);
                }
            }
            else if (revInfo.ContinuousSync || downloadNow) //revInfo.ContinuousSync Subscription Sync
            {
                if (!_fileInfoRepository.Contains(revInfo.Path, true))
                {
                    _fileInfoRepository.Add(revInfo.Path, revInfo);
                }
                if (!Directory.Exists(path))
                {
                    try
                    {
                        // Watchers are off while the folder is created, so the local change is not
                        // sent back to the server as a new folder. The finally block turns them on
                        // again even if the creation fails.
                        DisableWatchers(true);
                        _logger.WriteLine(Severity.Information, "New Folder from Server: " + revInfo.Path);
                        _downloadingNewFile?.Invoke(path);

                        Directory.CreateDirectory(path);
                        _downloadCompleted?.Invoke(path);
                        revInfo.FileSystemId = IoUtils.GetOSFileSystemId(path, true);
                    }
                    finally
                    {
                        EnableWatchers();
                    }
                }
            }
        }


        internal void SetReadOnlyAttributeForLockedFile(RevInfo revInfo)
        {
            try
            {
                // Set locked file to read-only mode, otherwise set default read-write mode
                string path = _syncConfig.GetFullPath(revInfo);
                var fileInfo = new FileInfo(path);
                // The read-only attribute is set when another user holds the lock and cleared in
                // every other case. Errors are only logged, so the sync keeps going.
                if (revInfo.IsLockedByOtherUser(_syncConfig.User))
                {
                    fileInfo.Attributes |= FileAttributes.ReadOnly;
                    return;
                }
                fileInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch (Exception excpt)
            {
                _logger.WriteLine(Severity.Error, $"NON-critical exception in the SetReadOnlyAttributeForLockedFile: '{excpt.Message}'");
            }
        }

        public void AdddFilesToSend(string fullPath)
        {
            _filesAdddedToSend?.Invoke(fullPath);
        }

        public void HandleMissingCache(string fullFilePath, RevInfo serverRevInfo)
        {
            // if the cache database for the file didn't exists 
            // it means the user has installed the client first time.
            // Manage the situation.
            // The problem may be even if the file is being edited when the client is starting.
            var fileHash = Cryptography.GetMd5(fullFilePath);

            var fileInfo = new FileInfo(fullFilePath);

            // Server file and local one has the same MD5 hash means that
            // Server and Client has identical files and we need to save this
            // information to the cache database, in other case we have to show 
            // '*conflict' message to the user and copy both file
            if (fileHash != serverRevInfo.Md5Sum)
            {
                _logger.WriteLine(Severity.Error, 
                    $"The cache record for the '{serverRevInfo.Path}' is missing and the local hash '{fileHash}' doesn't match the server hash '{serverRevInfo.Md5Sum}'!");
                {
                    // saving information about conflict for further processing
                    var conflict = new ConflictQueueItem(null, serverRevInfo, fullFilePath, fileInfo.Length, fileInfo.LastWriteTime);
                    var duplicateConflict = _actionQueueManager.AddConflict(conflict);
                    // The dialog is raised only for a conflict that was just added. A conflict
                    // already in the list is not shown again.
                    if (duplicateConflict)
                    {
                        _logger.WriteLine(Severity.Error, "Need to show the conflict dialog! (HandleMissingCache case)");
                        _conflict?.Invoke(conflict);
                    }
                }
                return;
            }
            _logger.WriteLine(Severity.Debug, $"Handle a missing cache record for the '{fullFilePath}'. The local hash = the server hash - OK. the record was added.");
            // On a hash match, the server record is adopted as the cache entry with the current
            // local write time, so the next scan sees no change.
            serverRevInfo.LocalWriteTime = fileInfo.LastWriteTime;
            if(0 == serverRevInfo.FileSystemId)
                serverRevInfo.FileSystemId = IoUtils.GetOSFileSystemId(fileInfo.FullName, false);
            _fileInfoRepository.Add(serverRevInfo.Path, serverRevInfo);
            _fileInfoRepository.Save(true);
        }

        public bool WorkToDo => !_actionQueueManager.Free;

        private bool IsFolderSyncable(string folderPath, Dictionary<string, RevInfo> serverRevs)
        {
            string rPath = string.Empty;
            var continueSearch = false;
            if (serverRevs != null)
            {
                try
                {
                    // rPath is the part of the path after SyncLocation. For the sync root itself
                    // it is empty, so the later Substring(1) would throw; that exception is caught
                    // and the method returns true.
                    rPath = folderPath.Substring(folderPath.IndexOf(_syncConfig.SyncLocation, StringComparison.CurrentCulture) + _syncConfig.SyncLocation.Length);
                    if (rPath.Length == 0 || folderPath == _syncConfig.GetFullPath(rPath))
                    {
                        if (!serverRevs.ContainsKey(rPath.Substring(1)))
                        {
                            _logger.WriteLine(Severity.Information, "IsFolderSyncable1: " + folderPath + " is true");
                            return true;
                        }
                    }

                    if (rPath.StartsWith("\\"))
                    {
                        rPath = rPath.Substring(1);
                    }

                    // The path is shortened one segment at a time, from the item upward. It
                    // returns true as soon as any ancestor, or the path itself, is a server key.
                    var folders = rPath.Split(new[] { '\\' });
                    var i = folders.Length - 1;
                    while (i >= 0)
                    {
                        if (serverRevs.ContainsKey(rPath))
                        {
                            return true;
                        }
                        if (serverRevs.ContainsKey(rPath))
                        {
                            continueSearch = true;
                        }
                        i--;
                        rPath = string.Join("\\", folders, 0, i + 1);
                    }

                    if (!continueSearch)
                    {
                        _logger.WriteLine(Severity.Information, "IsFolderSyncable4: " + rPath + " is true");
                        return true;
                    }
                    _logger.WriteLine(Severity.Debug, "IsFolderSyncable5: " + rPath + " is false");
                    return false;
                }
                catch (Exception ex)
                {
                    // Any exception makes the folder count as syncable, and the error is only
                    // logged.
                    _logger.LogException(ex, "");
                    return true;
                }
            }

            _logger.WriteLine(Severity.Information, "IsFolderSyncable6: " + rPath + " is true");
            return true;
        }

        private string GetUserDataPath()
        {
            var companyUserDataPath = Path.Combine(IoUtils.GetApplicationDataFolder(), _syncConfig.CompanyPlusProductNamePathEnding());
            if (!Directory.Exists(companyUserDataPath))
            {
                Directory.CreateDirectory(companyUserDataPath);
            }
            return companyUserDataPath;
        }

        public bool AutoSyncSyncedIcon(string fullpath)
        {
            var path = _syncConfig.GetRevInfoStylePath(fullpath);

            if (!_serverFacade.ConnectedToServerAndAuthorized)
            {
                return false;
            }

            if (fullpath.Equals(_syncConfig.SyncLocation, StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }

            if (!IsAutoSyncFolder(fullpath))
            {
                return false;
            }

            if (_actionQueueManager.IsInQueue(fullpath) || _actionQueueManager.CurrentItemPath == fullpath)
            {
                return false;
            }

            if (NotSyncableFiles.Contains(fullpath))
            {
                return false;
            }

            if (IsExcluded(fullpath, false))
            {
                return false;
            }

            // A file locked by another user, or with 3 or more delete conflicts, does not show the
            // synced icon.
            if (_fileInfoRepository.Contains(path, true) && (_fileInfoRepository.LockedByOtherUser(path, _syncConfig.User) ||
                _fileInfoRepository.GetDeleteConflicts(path) >= MaxDeleteConflict))
            {
                return false;
            }

            //In this case it is a file(that exists locally), not in queue, is allowed to be synced, not excluded
            return true;
        }

        public bool InProcessIcon(string fullpath)
        {
            var path = _syncConfig.GetRevInfoStylePath(fullpath);

            if (!_serverFacade.ConnectedToServerAndAuthorized)
            {
                return false;
            }

            // The in-process icon needs a connection, a path under the sync location, no lock by
            // another user, fewer than 3 delete conflicts, and the item either queued or currently
            // being processed.
            if (string.IsNullOrEmpty(_syncConfig.SyncLocation) || !fullpath.StartsWith(_syncConfig.SyncLocation))
            {
                return false;
            }

            //Condition 9: not locked by someone else
            //Condition 10: deleteconflicts < 3
            if (_fileInfoRepository.Contains(path, true) && (_fileInfoRepository.LockedByOtherUser(path, _syncConfig.User) ||
                                                             _fileInfoRepository.GetDeleteConflicts(path) >= MaxDeleteConflict))
            {
                return false;
            }

            return _actionQueueManager.IsInQueue(fullpath) || _actionQueueManager.CurrentItemPath == fullpath;
        }

    }
}
