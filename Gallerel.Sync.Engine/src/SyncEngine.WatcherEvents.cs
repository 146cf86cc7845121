using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Threading;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        /// <summary>
        /// Runs as async void from the watcher, so any exception here is not observed by a caller.
        /// </summary>
        private async void OnFileSystemWatcherChanged(object sender, FileSystemEventArgs e)
        {
            _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Changed : " + e.FullPath);
            ResetPollInterval();
            if (!_usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
            {
                _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Changed -  Exit IsSyncEnabled == false");
                return;
            }
            // All watcher handlers share this lock, so queue decisions and repository reads for
            // one event never interleave with another event's.
            using (await AsyncLock.LockAsync())
            {
                if (Directory.Exists(e.FullPath))
                {
                    _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Changed -  Exit Directory.Exists");
                    return;
                }
                if (IsExcluded(e.FullPath))
                {
                    _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Changed -  file Excluded");
                    return;
                }
                if (!File.Exists(e.FullPath))
                {
                    _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - Already removed, or locked: " + e.FullPath + " :" + e.Name);
                    return;
                }

                // Writes made by the running download also raise Changed events; queuing them
                // would send the downloaded file straight back as an update.
                if (e.FullPath == this.CurrentDownload)
                {
                    _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - NOT Queueing Change Is current Download: " + e.FullPath + " :" + e.Name);
                    return;
                }

                string syncPath = _syncConfig.GetRevInfoStylePath(e.FullPath);
                RevInfo original = _fileInfoRepository.GetRevInfo(syncPath);
                // Files with no RevInfo are not tracked yet and are left for the create path or
                // the full sync.
                if (original == null)
                {
                    return;
                }
                if (!CanFileOperationsBeDetected(original))
                {
                    return;//parent folder has no continuous sync
                }

                FileInfo file = new FileInfo(e.FullPath);
                // An equal write time means the change was already recorded in the cache, for
                // example one the client itself wrote, so nothing is queued.
                if (original.LocalWriteTime == file.LastWriteTime)
                {
                    _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - NOT Queueing Change File Write same time as RevinfoCache: " + e.FullPath + " : " + file.LastWriteTime + " :" + original.LocalWriteTime);
                    return;
                }
                else
                {
                    string parentPath = IoUtils.GetParentDirectoryPath(e.FullPath);
                    parentPath = _syncConfig.GetRevInfoStylePath(parentPath);

                    // The parent folder's RevInfo supplies the folder id for the server lookup, so
                    // the lookup is skipped when the parent is not tracked in the repository.
                    RevInfo parent = _fileInfoRepository.GetRevInfo(parentPath);
                    if (parent == null)
                    {
                        return;
                    }
                    RevInfo server;
                    try
                    {
                        server = await _serverFacade.GetFileInfo(parent.FolderId.ToString(CultureInfo.InvariantCulture), original.FileId.ToString(CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex, "Exception in FileSystemWatcher_Changed");
                        return;
                    }
                    if (server == null)
                    {
                        return;
                    }
                    // Both sides must differ and the stored stamp must be older than the server's
                    // time in local time; a newer server edit is treated as a possible conflict
                    // and left to the full sync instead of being queued as an update.
                    if (original.TimeStamp != server.ModifyTime && original.TimeStamp < server.ModifyTime.ToLocalTime())
                    {
                        _logger.WriteLine(Severity.Error, string.Format("Possible conflict. Let full sync logic handle this file '{0}' server change '{1}'", e.FullPath, server.ModifyTime));
                        return;
                    }

                }

                {
                    _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - Queueing Change: " + e.FullPath + " : " + e.Name + " : " + e.ChangeType);
                    EnqueueActionItemAndFireEvent(QueueAction.Update, e.Name, e.FullPath);
                }
            }
        }

        private async void OnFileSystemWatcherRenamed(object sender, RenamedEventArgs e)
        {
            ResetPollInterval();
            if (!_usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
                return;
            using (await AsyncLock.LockAsync())
            {
                try
                {
                    _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Rename : " + e.OldFullPath + " to " + e.FullPath);

                    if (!DirectoryOrFileExists(e.FullPath, String.Format("FileSystemWatcher event handler Renamed '{0}' doesn't exist.", e.FullPath)))
                        return;

                    string newPath = e.FullPath;
                    string oldFullPath = e.OldFullPath;

                    bool isDirectory = (File.GetAttributes(newPath) & FileAttributes.Directory) == FileAttributes.Directory;
                    string syncPath = _syncConfig.GetRevInfoStylePath(e.OldFullPath);
                    RevInfo original = _fileInfoRepository.GetRevInfo(syncPath);
                    if (original != null)
                    {
                        RevInfo top = _fileInfoRepository.GetTopRevInfo(original);
                        bool success = CanRenameBeDetected(top);
                        if (isDirectory)
                        {
                            if (original.IsRoot)
                            {
                                if (CanRenameBeDetected(original) == false)
                                    return;//root folders cannot be renamed

                            }
                            else if (!success)
                            {
                                return;//parent folder has no continuous sync
                            }
                        }
                        else
                        {
                            if (!success)
                                return;//parent folder has no continuous sync
                        }
                    }

                    // Folder renames the client performs itself are registered here and consumed
                    // once, so its own rename is not sent back to the server.
                    if (_clientFolderRenamesToIgnore.Contains(newPath))
                    {
                        _clientFolderRenamesToIgnore.Remove(newPath);
                        _logger.WriteLine(Severity.Debug, "Client own Folder Rename Ignored :" + oldFullPath + " to " + newPath);
                        return;
                    }

                    string revInfoPath = newPath;
                    if (!DirectoryOrFileExists(newPath, "FileSystemWatcher event handler - Ignore Rename - file no longer exists"))
                        return;

                    // A renamed folder without new content is checked for exclusion under its old
                    // path rather than the new one.
                    if (isDirectory && !ContainsNewContent(oldFullPath))
                    {
                        revInfoPath = oldFullPath;
                    }

                    if (IsExcluded(revInfoPath))
                        return;


                    string oldFileName = Path.GetFileNameWithoutExtension(oldFullPath);
                    string newFileName = Path.GetFileNameWithoutExtension(newPath);

                    // When the old path no longer exists as a folder, this is a file rename or an
                    // editor save pattern; a folder that still exists only goes on as a case-only
                    // rename below.
                    if (Directory.Exists(oldFullPath) == false) //used for Office, not folders
                    {
                        if (isDirectory && SkipRenameAfterSuffixChange(oldFullPath, ref newPath, ref newFileName))
                            return;

                        string name = Path.GetFileName(oldFileName);
                        if (string.IsNullOrWhiteSpace(name))
                            return;

                        long number;
                        // An eight-character hex name on a locked old file is treated as an
                        // editor's temporary save file, and the rename is ignored.
                        if (File.Exists(newPath) && long.TryParse(name, NumberStyles.HexNumber, null, out number) && name.Length == 8 && IsFileLocked(e.OldFullPath))
                        {
                            _logger.WriteLine(Severity.Info, "Ignore Rename - Hex number");
                            return;
                        }

                        string temp;
                        if ((temp = Path.GetFileName(oldFileName)) != null && (temp.StartsWith("ppt") || temp.StartsWith("~WRD")))
                        {
                            // Names starting with "ppt" or "~WRD" that are locked and end in hex
                            // digits are temporary files, so their renames are ignored.
                            if (IsFileLocked(oldFullPath) && long.TryParse(name.Substring(3), NumberStyles.HexNumber, null, out number)) // Office leaves all kinds of temp detritus behind
                            {
                                _logger.WriteLine(Severity.Info, "Ignore Rename - File Locked");
                                return;
                            }
                        }

                        if (!DirectoryOrFileExists(newPath, "FileSystemWatcher event handler - Ignore Rename - file no longer exists"))
                            return;

                        // Renaming a newly created default-named folder, or a standard file name,
                        // is queued as a create, since the server has no item under the old name.
                        if (oldFileName.StartsWith(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.FolderName)) //Office rename New Folder as new name
                        {
                            AddtoCreateQueueFromFileWatcher(newFileName, newPath);
                        }
                        else if (IsStandardFileName(oldFileName))
                        {
                            AddtoCreateQueueFromFileWatcher(newFileName, newPath);
                        }
                        else if (Path.GetFileName(newPath) != Path.GetFileName(oldFullPath)) //Folder Rename by local folder rename, client user only - then name can change via Rename event
                        {
                            {
                                _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - Queuing Rename: " + oldFullPath + " to " + newPath);
                                EnqueueActionItemAndFireEvent(QueueAction.Rename, Path.GetFileName(newPath), newPath, Path.GetFileName(oldFullPath), oldFullPath);
                            }
                        }

                    }
                    else if (Directory.Exists(newPath) && newPath.IsDifferentInCaseOnly(oldFullPath)) //Folder Rename by local folder rename, client user only - then name can change via Rename event
                    {
                        _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - Queuing Rename: " + oldFullPath + " to " + newPath);
                        EnqueueActionItemAndFireEvent(QueueAction.Rename, Path.GetFileName(newPath), newPath, Path.GetFileName(oldFullPath), oldFullPath);
                    }
                }
                catch(Exception ex)
                {
                    // Exceptions are logged here because an async void handler would otherwise
                    // raise them on the thread pool.
                    _logger.LogException(ex,"Exception in FileSystemWatcher_Renamed");
                }
            }
        }

        private async void OnFileSystemWatcherDeleted(object sender, FileSystemEventArgs e)
        {
            _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Deleted : " + e.FullPath);
            // The delete check runs before the sync-enabled check and the lock, and compares paths
            // ignoring case, unlike the Changed handler.
            if ( e.FullPath.Equals(this.CurrentDownload,StringComparison.CurrentCultureIgnoreCase))
            {
                _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler ignore delete - CurrentDownload: " + e.FullPath);
                return;
            }
            ResetPollInterval();
            if (!_usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
                return;
            using (await AsyncLock.LockAsync())
            {

                // The second argument passes true to IsExcluded here, unlike the other handlers.
                if (!IsExcluded(e.FullPath,true))
                {
                    RevInfo fileToBeDeleted = _fileInfoRepository.GetRevInfo(_syncConfig.GetRevInfoStylePath(e.FullPath));
                    if (fileToBeDeleted != null)
                    {
                        if(fileToBeDeleted.IsFolder)
                        {
                            // A folder the user may not delete is dropped from the sync selection
                            // and the user is told, but the delete is still queued below if
                            // continuous sync covers it.
                            if (fileToBeDeleted.UserRole.CanDeleteFolder.HasValue)
                            {
                                if (!fileToBeDeleted.UserRole.CanDeleteFolder.Value)
                                {
                                    _foldersToSync.UpdateFolder(fileToBeDeleted.Path, false);
                                    OnRefreshTree();
                                    OnDisplayMessage(string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.NoRightsToDeleteFolder, e.FullPath), false, false);
                                }
                            }
                        }

                        if (!CanFileOperationsBeDetected(fileToBeDeleted))
                        {
                            _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler Deleted -  Exit - parent has no continuous sync");
                            return; //parent folder has no continuous sync
                        }
                        _logger.WriteLine(Severity.Info, "FileSystemWatcher event handler - Queueing Delete: " + e.FullPath + " :" + e.Name + " :" + e.ChangeType);
                        EnqueueActionItemAndFireEvent(QueueAction.Delete, e.Name, e.FullPath);
                    }
                }
            }
        }

        public async Task ResolveConflict(ConflictQueueItem conflictQueueItem, CancellationToken cancellationToken)
        {
            await _actionQueueManager.ResolveConflict(conflictQueueItem, cancellationToken);
        }

#if OLDER_COPY
        private async Task StartSyncing()
        {
            await Sync(CancellationTokenSource.Token);
        }

        public async Task Start()
        {
            if (_serverFacade.ConnectedToServerAndAuthorized && _usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
            {
                // A fresh token source is made on each start, so a token cancelled by an earlier
                // stop does not end the new run at once.
                CancellationTokenSource = new CancellationTokenSource();
                await _actionQueueManager.Start(CancellationTokenSource);
                // The sync loop is started but not awaited, so Start returns once the action queue
                // manager has started.
                Task.Run(()=> StartSyncing());
            }
        }
#endif

        public async Task Stop(StopSyncReason reason)
        {
            // This source is created before stopping so the running sync can signal that it has
            // finished; Internal stops skip waiting because they may come from inside the sync
            // itself, and waiting there would never end.
            _stopSyncTaskSource = new TaskCompletionSource<bool>();
            // Conflicts are cleared before the queue manager stops.
            ClearConflicts();
            await _actionQueueManager.Stop();
            await base.Stop();
            if (this.Syncing && reason != StopSyncReason.Internal)
            {
                await _stopSyncTaskSource.Task;
            }
            if (reason == StopSyncReason.ErrorWithWatcherOn)
            {
                // Watchers are only disabled for an error stop when they are on; other stop
                // reasons leave them as they are.
                DisableWatchers(true);
            }
            _syncStopped?.Invoke(reason);
        }
    }
}
