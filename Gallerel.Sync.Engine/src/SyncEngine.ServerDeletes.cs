/*
 * Finds local items that were deleted on the server and removes them, in two passes.
 * CheckForServerDeletesFromLocalFiles walks the disk recursively from a folder. For each file or
 * subfolder that is tracked in _fileInfoRepository but absent from the server's revision list, it
 * asks _serverFacade whether the item was deleted or, for folders, made unsyncable; if so, it
 * permanently deletes the item from disk and drops its repository entries.
 * CheckForServerDeletesFromLocalRevs makes the same folder check starting from the repository, so
 * it also reaches folders that are missing on disk. Both raise _notifyDeleting before each removal
 * attempt, and both return early once StopRequested is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Timers;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;


namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        /// <summary>
        /// Checks one folder's files first, then its subfolders, recursing into each subfolder that
        /// is not removed. revInfosFromServer and unsyncableFolders are passed unchanged down every
        /// level.
        /// </summary>
        private async Task CheckForServerDeletesFromLocalFiles(string folderPath, bool downloadNow, Dictionary<string, RevInfo> revInfosFromServer, Dictionary<string, string> unsyncableFolders)
        {
            _logger.WriteLine(Severity.Debug, $"Check {folderPath} for deletes");

            // A path over the length limit is left alone, together with everything below it.
            if (IoUtils.IsPathTooLong(folderPath, _syncConfig.SyncLocation, true))
                return;

            bool isFolderChanged;
            bool isContinuousSyncFolder = false;
            // Only a path longer than the sync root plus one separator counts as a subfolder. For
            // SyncLocation "C:\Sync", both "C:\Sync" and "C:\Sync\" take the else branch, so the
            // root is always scanned as changed and continuously synced.
            if (folderPath.Length > (_syncConfig.SyncLocation + Path.DirectorySeparatorChar).Length)
            {
                var revInfosFromServerKey = _syncConfig.GetRevInfoStylePath(folderPath);
                if (revInfosFromServer.ContainsKey(revInfosFromServerKey))
                {
                    // A server entry marked Unchanged skips this folder's whole subtree, including
                    // its subfolders.
                    isFolderChanged = !revInfosFromServer[revInfosFromServerKey].Unchanged;
                    isContinuousSyncFolder = revInfosFromServer[revInfosFromServerKey].ContinuousSync;
                }
                else
                {
                    isFolderChanged = true; // if you don't know if we checked, then we have to check
                }
            }
            else
            {
                isFolderChanged = true;
                isContinuousSyncFolder = true;
            }

            if (!isFolderChanged)
            {
                _logger.WriteLine(Severity.Debug, "[CheckForServerDeletesFromLocalFiles] Don't check folder it is unchanged");
                return;
            }
            // Without an explicit download request, only continuous-sync folders are scanned; the
            // root always passes this test.
            if (!downloadNow && !isContinuousSyncFolder)
                return;


            try
            {
                foreach (string fullFilePath in Directory.EnumerateFiles(folderPath))
                {

                    if (StopRequested)
                        return;
                    
                    var riPath = _syncConfig.GetRevInfoStylePath(fullFilePath);

                    bool isConflicted = false;

                    // A path in the top folder named by the key or the value of an unsyncable
                    // entry is skipped.
                    foreach (var kvp in unsyncableFolders)
                    {
                        if (IsInTopFolder(riPath, kvp))
                        {
                            isConflicted = true;
                            break;
                        }
                    }

                    // A file is left alone when it is queued for a local action or the server
                    // still lists it. Each server key is converted with GetRevInfoStylePath before
                    // comparing, so keys stored as absolute or rev-info-style paths both match,
                    // but every key is converted again for every file.
                    if (isConflicted || _actionQueueManager.IsInQueue(fullFilePath) || revInfosFromServer.Keys.Any((absoluteOrRevInfoStylePath) => _syncConfig.GetRevInfoStylePath(absoluteOrRevInfoStylePath) == riPath))
                        continue;
                    
                    //check if file exists on the server
                    if (_fileInfoRepository.Contains(riPath, true))
                    {
                        var revInfo = _fileInfoRepository.GetRevInfo(riPath);
                        // An empty FileId means the server never acknowledged the file, so it is
                        // not queried and is never deleted here.
                        if (!string.IsNullOrEmpty(revInfo.FileId))
                        {
                            // One awaited server call is made for every tracked file that is
                            // missing from the server list.
                            bool fileDeleted = (await _serverFacade.IsFileDeleted(_fileInfoRepository.GetRevInfo(riPath).FileId)).State;
            
                            if (fileDeleted)
                            {
                                _logger.WriteLine(Severity.Debug,"[CheckForServerDeletesFromLocalFiles] Need to Delete File: " + riPath);
                                _notifyDeleting.Invoke(fullFilePath);
                                // The cache entry is dropped only after the disk delete succeeds.
                                // If the delete fails, the file stays on disk and stays tracked.
                            
                                //delete file from cache
                                try
                                {
                                    // DeletePermanently removes the file without sending it to the
                                    // Recycle Bin; any exception from the delete is handled by the
                                    // catch below.
                                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(fullFilePath,
                                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently);
                                    _fileInfoRepository.Remove(riPath, true);

                                    if (revInfo.ContinuousSync)
                                        ResetPollInterval();

                                    _logger.WriteLine(Severity.Debug," [CheckForServerDeletesFromLocalFiles] File was deleted :" + fullFilePath);
                                    // The deleted notification is raised only when the disk
                                    // delete succeeded.
                                    _notifyDeleted.Invoke(fullFilePath);
                                }
                                catch
                                {
                                    // Every exception type lands here, not only locks, and the
                                    // loop moves on to the next file.
                                    _logger.WriteLine(Severity.Error," [CheckForServerDeletesFromLocalFiles] File was not deleted because of a lock exception: " +fullFilePath );
                                } 
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Debug,
                                "File is not on server, on the local system, but fileId=0 or uploaded=false, we added the file and the server has not ack'd, don't delete: " +
                                riPath);
                        }
                    }
                    else
                    {
                         _logger.WriteLine(Severity.Debug, "File is not on server, on the local system, but not in local cache, don't delete: " + riPath);
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                DisableWatchers(true);
                _logger.WriteLine(Severity.Error, "Unauthorized to retrieve files from " + folderPath + ": " + e.Message);
                EnableWatchers();
            }
            catch (DirectoryNotFoundException e)
            {
                // Each of these catches ends the file pass for this folder only; the subfolder
                // pass below still runs.
                _logger.WriteLine(Severity.Error, "Directory not found for " + folderPath + ": " + e.Message);
            }
            catch (IOException e)
            {
                // DirectoryNotFoundException derives from IOException, so it has to stay above
                // this broader catch to be reached.
                _logger.WriteLine(Severity.Error, "Directory not found for " + folderPath + ": " + e.Message);
            }

            try
            {
                // Only immediate subfolders are listed; deeper levels are reached through the
                // recursive calls below.
                foreach (string fullFolderPath in IoUtils.GetSafeFolders(folderPath, SearchOption.TopDirectoryOnly))
                {
                    if (StopRequested)
                        return;

                    var riPath = _syncConfig.GetRevInfoStylePath(fullFolderPath);

                    bool isConflicted = false;

                    foreach (var kvp in unsyncableFolders)
                    {
                        if (IsInTopFolder(riPath, kvp))
                        {
                            isConflicted = true;
                            break;
                        }
                    }

                    if (isConflicted)
                    {
                        continue;
                    }

                    // only sync folders that the user has chosen to sync
                    // if user is using autosync, then we only delete from root folders that are autosync
                    if (!downloadNow && !IsAutoSyncFolder(riPath, revInfosFromServer))
                        continue;

                    // only sync folders if Sync flag is true
                    var folderToSync = _foldersToSync.GetFolderToSync(riPath);
                    // A folder with no entry in _foldersToSync is kept; only an entry whose Sync
                    // flag is false skips the folder and its whole subtree.
                    if (folderToSync != null && !folderToSync.Sync)
                    {
                        continue;
                    }

                    //check if folder exists on the server
                    if (!_actionQueueManager.IsInQueue(fullFolderPath) && !revInfosFromServer.Keys.Any((absoluteOrRevInfoStylePath) => _syncConfig.GetRevInfoStylePath(absoluteOrRevInfoStylePath) == riPath) && _fileInfoRepository.Contains(riPath, true))
                    {
                        // Reaching this test means the folder is not queued, not in the server
                        // list, and tracked locally. With an empty FolderId the folder is only
                        // logged: it is neither deleted nor descended into, so its subtree is not
                        // scanned on this run.
                        if (!string.IsNullOrEmpty(_fileInfoRepository.GetRevInfo(riPath).FolderId))
                        {
                            bool folderDeleted = (await _serverFacade.IsFolderDeleted(_fileInfoRepository.GetRevInfo(riPath).FolderId)).State;
                            bool folderSyncable = (await _serverFacade.IsFolderSyncable(_fileInfoRepository.GetRevInfo(riPath).FolderId)).State;
                            // Either answer removes the folder: a folder that still exists on the
                            // server but is no longer syncable is handled like a deleted one.
                            if (folderDeleted || !folderSyncable)
                            {
                                _notifyDeleting.Invoke(fullFolderPath);

                                _logger.WriteLine(Severity.Debug,"[CheckForServerDeletesFromLocalFiles]Need to Delete Folder: " + riPath);
                                // Repository entries are dropped before the disk delete, the
                                // reverse order of the file case, so a failed DeleteDirectory
                                // leaves the folder on disk without its entries.
                                _fileInfoRepository.Remove(riPath, true);

                                //remove all subfolders and files from RevInfo
                                List<string> revInfoKeysToBeDeleted = new List<string>();
                                // Descendant keys are collected first and removed afterwards, so
                                // the repository is not changed while its Values are being
                                // enumerated.
                                foreach (var ri in _fileInfoRepository.Values)
                                {
                                    // The separator is appended so only true descendants match:
                                    // for riPath "Photos", "Photos\2020\a.jpg" is removed but the
                                    // sibling "Photos2\b.jpg" is not.
                                    if (ri.Path.StartsWith(riPath + Path.DirectorySeparatorChar))
                                    {
                                        _logger.WriteLine(Severity.Debug,
                                            " [CheckForServerDeletesFromLocalFiles]Remove rev cache item: " +
                                            ri.Path);
                                        revInfoKeysToBeDeleted.Add(ri.Path);

                                        if (ri.ContinuousSync)
                                            ResetPollInterval();
                                    }
                                }

                                foreach (var revInfoKeyToBeDeleted in revInfoKeysToBeDeleted)
                                {
                                    _fileInfoRepository.Remove(revInfoKeyToBeDeleted, true);
                                }

                                //delete folder from cache
                                try
                                {
                                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(fullFolderPath,
                                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently);
                                    _logger.WriteLine(Severity.Debug,"[CheckForServerDeletesFromLocalFiles] Deleted folder: " + fullFolderPath);
                                }
                                catch (Exception e)
                                {
                                    _logger.LogException(e, "[CheckForServerDeletesFromLocalFiles] Unable to Deleted folder: " + fullFolderPath);
                                }

                                // Unlike the file case, _notifyDeleted is raised even when the
                                // directory delete failed.
                                _notifyDeleted.Invoke(fullFolderPath);
                            }
                            else
                            {
                                // A folder the server still has and allows to sync is descended
                                // into so its contents get checked.
                                await CheckForServerDeletesFromLocalFiles(fullFolderPath, downloadNow, revInfosFromServer, unsyncableFolders);
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Debug,
                                "folder is not on server, on the local system, but folderId=0 or uploaded=false, we added the folder and the server has not ack'd, don't delete: " +
                                riPath);
                        }
                    }
                    else
                    {
                        // Folders that are queued, still listed by the server, or untracked are
                        // not deleted themselves, but their contents are still checked, subject to
                        // the changed-folder test at the top of the call.
                        await CheckForServerDeletesFromLocalFiles(fullFolderPath, downloadNow, revInfosFromServer, unsyncableFolders);
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                DisableWatchers(true);
                _logger.WriteLine(Severity.Error, "Unauthorized to retrieve directories from " + folderPath + ": " + e.Message);
                EnableWatchers();
            }
            catch (DirectoryNotFoundException e)
            {
                _logger.WriteLine(Severity.Error, "Directory not found for " + folderPath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Scans the repository rather than the disk for tracked folders the server no longer
        /// lists. Those the server reports as deleted or unsyncable are removed from disk and from
        /// the repository.
        /// </summary>
        private async Task CheckForServerDeletesFromLocalRevs(Dictionary<string, RevInfo> revInfosFromServer)
        {
            _logger.WriteLine(Severity.Debug, "Check Local Revs for deletes");
            try
            {
                List<string> revInfoKeysToBeDeleted = new List<string>();
                // Sorting by path length visits parents before their children. Because removals
                // wait until after the loop, a child of a removed folder is still visited and
                // queried again.
                foreach (var ri in _fileInfoRepository.Values.OrderBy(ri => ri.Path.Length))
                {
                    if (StopRequested)
                        return;

                    // only sync folders that the user has chosen to sync
                    if (ri.IsFolder && !revInfosFromServer.ContainsKey(ri.Path) && !string.IsNullOrEmpty(ri.FolderId))
                    {
                        // As in the local-file walk, a folder never uploaded (no id) is not asked
                        // about: an empty id counts as not syncable, which would delete it.
                        var folderDeleted = await _serverFacade.IsFolderDeleted(ri.FolderId);
                        var folderIsSyncable = await _serverFacade.IsFolderSyncable(ri.FolderId);
                        // Server keys are matched here by exact ContainsKey on ri.Path, without
                        // the path conversion the local-file walk applies. Either answer, deleted
                        // or no longer syncable, removes the folder.
                        if (folderDeleted.State || !folderIsSyncable.State)
                        {
                            _notifyDeleting.Invoke(ri.Path);

                            _logger.WriteLine(Severity.Debug,"[CheckForServerDeletesFromLocalRevs]Need to Delete Folder: " + ri.Path);

                            // Keys are only collected here and are removed after the loop. The
                            // same key can be collected more than once when a child folder of a
                            // removed folder is also removed.
                            revInfoKeysToBeDeleted.Add(ri.Path);

                            //remove all subfolders and files from RevInfo
                            foreach (var key in _fileInfoRepository.Values)
                            {
                                if (key.Path.StartsWith(ri.Path + Path.DirectorySeparatorChar))
                                {
                                    _logger.WriteLine(Severity.Debug," [CheckForServerDeletesFromLocalRevs]Remove rev cache item: " + key.Path);
                                    revInfoKeysToBeDeleted.Add(key.Path);
                                }
                            }

                            //delete folder from cache
                            try
                            {
                                _syncConfig.GetFullPath(ri.Path);
                                // ri.Path is a repository-style path, so it is turned into a full
                                // disk path before deleting.
                                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(_syncConfig.GetFullPath(ri.Path),
                                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently);
                                _logger.WriteLine(Severity.Debug,"[CheckForServerDeletesFromLocalRevs] Deleted folder: " + ri.Path);
                            }
                            catch (Exception e)
                            {
                                _logger.LogException(e, "[CheckForServerDeletesFromLocalRevs] Unable to Deleted folder: " + ri.Path);
                            }

                            // _notifyDeleted receives the repository-style path and is raised
                            // whether or not the directory delete succeeded.
                            _notifyDeleted.Invoke(ri.Path);
                        }
                    }
                }

                // Reached only when the loop finishes: a stop request leaves folders already
                // deleted from disk still in the repository.
                foreach (var revInfoKeyToBeDeleted in revInfoKeysToBeDeleted)
                {
                    _fileInfoRepository.Remove(revInfoKeyToBeDeleted, true);
                }
            }
            catch (Exception e)
            {
                // Any exception ends the whole scan, and keys collected so far are not removed
                // from the repository.
                _logger.LogException(e, "Error CheckForServerDeletesFromLocalRevs: ");
            }
        }
    }
}
