/*
 * Raises the sync engine's notifications and reacts to file-system creation and connectivity
 * changes. Each On method forwards its arguments to a matching delegate field, and does nothing
 * when that field is null. The created-item handler filters watcher events under the shared
 * AsyncLock: sync disabled, new content, excluded paths, vanished or extension-less files, the
 * current download, items already in revision info, and parents without continuous sync. Only what
 * passes all these checks is enqueued as a Create action. Connectivity changes stop the engine on
 * failure, and otherwise may start a scheduled-sync check.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.AccessControl;
using Gallerel.L10N;
using Gallerel.L10N.StringRepository;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.Common.Utilities;
using Gallerel.Utilities;
using Gallerel.Utilities.Threading;

namespace Gallerel.Sync.Engine
{
    public partial class SyncEngine : ActionQueueBase, ISyncEngine
    {
        #region Private Members

        /// <summary>
        /// Holds both the platform's primary and alternate separator characters, so a path written
        /// with either form is covered.
        /// </summary>
        private static readonly char[] DirectorySeparatorChars = new[]
        {Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar};

        /// <summary>
        /// Being static and public, this one lock is shared by every SyncEngine instance and by
        /// outside callers; the created handler holds it while it examines and enqueues an event.
        /// </summary>
        public static readonly AsyncLock AsyncLock = new AsyncLock();
        /// <summary>
        /// Static, so one instance is shared across all engines.
        /// </summary>
        private static readonly AsyncLock UpdateLock = new AsyncLock();

        private static readonly AsyncLock RootFoldersLock = new AsyncLock();

        #endregion

        #region Syncengine Actions

        internal void OnRefreshTree()
        {
            _refreshTree?.Invoke();
        }

        internal void OnDeleteOnServerCompleted(string path)
        {
            _deleteOnServerCompleted?.Invoke(path);
        }

        /// <summary>
        /// Each read yields a new delegate bound to this instance that forwards to
        /// OnDeletingOnClinet.
        /// </summary>
        private Action<string> _notifyDeleting => OnDeletingOnClinet;

        /// <summary>
        /// Each read yields a new delegate bound to this instance that forwards to
        /// OnDeleteOnClinetCompleted.
        /// </summary>
        private Action<string> _notifyDeleted => OnDeleteOnClinetCompleted;

        internal void OnDeletingOnClinet(string path)
        {
            _deletingOnClient?.Invoke(path);
        }

        internal void OnDeleteOnClinetCompleted(string path)
        {
            _deleteOnClientCompleted?.Invoke(path);
        }

        internal void OnMovingFile(string fileName, string targetFolderName)
        {
            _movingFile?.Invoke(fileName, targetFolderName);
        }

        internal void OnMovingFolder(string folderName, string targetFolderName)
        {
            _movingFolder?.Invoke(folderName, targetFolderName);
        }

        internal void OnMoveFileCompleted(string fileName, string targetFolderName)
        {
            _moveFileCompleted?.Invoke(fileName, targetFolderName);
        }

        internal void OnMoveFolderCompleted(string folderName, string targetFolderName, string oldFolderId)
        {
            _moveFolderCompleted?.Invoke(folderName, targetFolderName, oldFolderId);
        }

        internal void OnMoveFailed(string folderToMovePath, string folderToMoveToPath, Exception ex = null)
        {
            _moveFailed?.Invoke(folderToMovePath, folderToMoveToPath, ex);
        }


        /// <summary>
        /// OnUploadCompleted and OnServerFileUploaded both report through _serverFileUploaded.
        /// </summary>
        internal void OnUploading(string path)
        {
            _uploading?.Invoke(path);
        }

        internal void OnUploadCompleted(string path)
        {
            _serverFileUploaded?.Invoke(path);
        }

        internal void OnDownloadingUpdate(string path)
        {
            _downloadingUpdate?.Invoke(path);
        }

        internal void OnServerFileUpdated(string path)
        {
            _serverFileUpdated?.Invoke(path);
        }

        internal void OnServerFileUploaded(string path)
        {
            _serverFileUploaded?.Invoke(path);
        }

        internal void OnDownloadFailed(string path)
        {
            _downloadFailed?.Invoke(path);
        }

        internal void OnDownloadCanceled(string path)
        {
            _downloadCanceled?.Invoke(path);
        }

        internal void OnLocalFileUpdated(string obj)
        {
            _localFileUpdated?.Invoke(obj);
        }

        /// <summary>
        /// The count is unsigned, so listeners receive zero or a positive number of newly queued
        /// items.
        /// </summary>
        internal void OnItemsEnqueuedForSync(uint itemsCount)
        {
            _itemsEnqueuedForSync?.Invoke(itemsCount);
        }

        internal void OnMessageQueueClearRequested()
        {
            _messageQueueClearRequested?.Invoke();
        }

        private void OnFileSyncProgress(int progress)
        {
            _progress?.Invoke(progress);
        }

        private void OnNoNewVersionAvailable()
        {
            _noNewVersionAvailable?.Invoke();
        }

        private void OnCantCheckForUpdateMessage()
        {
            _cantCheckForUpdateMessage?.Invoke();
        }

        #endregion

        #region Conflict event handling functions

        /// <summary>
        /// As an async void watcher handler, it returns to the watcher at its first await, and the
        /// rest of the body runs later once the lock is acquired.
        /// </summary>
        private async void OnFileSystemWatcherCreated(object sender, FileSystemEventArgs e)
        {
            // Runs before the sync-enabled check, so any create event resets the poll interval
            // even when sync is off.
            ResetPollInterval();
            if (!_usersSignIns.GetCurrentUserSignIn().IsSyncEnabled)
                return;
            _logger.WriteLine(Severity.Info,
                "FileSystemWatcher event handler Created : " + e.FullPath);
            using (await AsyncLock.LockAsync())
            {
                if (ContainsNewContent(e.Name))
                    return;

                if (IsExcluded(e.FullPath))
                    return;

                // A file passes through FileExistChecker, and a folder passes through
                // Directory.Exists; an item that matches neither is dropped silently.
                var isFile = FileExistChecker.IsExist(e.FullPath);
                if (isFile || Directory.Exists(e.FullPath))
                {
                    var isDirectory = false;
                    try
                    {
                        // The item may vanish between the existence check and this call;
                        // GetAttributes then throws, and the handler logs the exception and
                        // abandons the event.
                        isDirectory = (File.GetAttributes(e.FullPath) & FileAttributes.Directory) ==
                                      FileAttributes.Directory;
                    }
                    catch (Exception exception)
                    {
                        _logger.LogException(exception, "Exception in OnFileSystemWatcherCreated.");
                        return;
                    }
                    if (!isDirectory)
                    {
                        var extension = Path.GetExtension(e.FullPath);
                        // A non-directory is dropped when the file check failed or it has no
                        // extension; for example, "notes" gives "" and is ignored, while
                        // "notes.txt" gives ".txt" and continues.
                        if (!isFile || extension.Length == 0)
                        {
                            _logger.WriteLine(Severity.Debug,
                                "Ignoring Created: File no longer exists, or is locked, or has no extension");
                            return;
                        }
                    }

                    var revPath = _syncConfig.GetRevInfoStylePath(e.FullPath);

                    // Uses ordinal string equality, so a path differing from CurrentDownload only
                    // in casing or separator style is not treated as the current download.
                    if (e.FullPath == CurrentDownload)
                    {
                        _logger.WriteLine(Severity.Debug, "NOT Queueing Create Is current Download: "  + e.FullPath + " :" + e.Name);
                        return;
                    }

                    var revInfo = _fileInfoRepository.GetRevInfo(revPath);
                    // Only items with no stored revision info count as new; anything already
                    // recorded is logged and skipped.
                    if (revInfo is null)
                    {
                        // When this returns false, the create is dropped; the log line attributes
                        // that to the parent lacking continuous sync.
                        if (!CanCreateBeDetected(e.FullPath))
                        {
                            _logger.WriteLine(Severity.Info,
                                "FileSystemWatcher event handler Created -  Exit - parent has no continuous sync");
                            return;
                        }
                        _logger.WriteLine(Severity.Debug, "FileSystemWatcher event handler - Queueing Create: " + e.FullPath + " : " + e.Name + " : " + e.ChangeType);
                        EnqueueActionItemAndFireEvent(QueueAction.Create, e.Name, e.FullPath);
                    }
                    else
                    { 
                        _logger.WriteLine(Severity.Debug, "NOT Queueing Create Already in REVS:" + e.FullPath + " : " + e.Name + " : " + e.ChangeType);
                    }
                }
            }
        }

        #endregion

        #region Public Members

        public async void CheckConnectionStatus()
        {
            // When not connected and authorized, the method does nothing.
            if (_serverFacade.ConnectedToServerAndAuthorized)
            {
                await CheckScheduledSync();
                return;
            }
        }
        public async void OnConnectivityStatusChanged(ConnectivityStatus pingResult)
        {
            // The new ping result ends any retry state and is stored before deciding what to do.
            _isRetryingToConnect = false;
            _connectivityStatus = pingResult;
            if (_connectivityStatus != ConnectivityStatus.Success)
            {
                // Any status other than Success awaits Stop and returns without checking the
                // schedule.
                await Stop();
                return;
            }
            // On Success, the schedule is checked only when StopRequested is true; when it is
            // false, the method returns without further action.
            if (!StopRequested)
                return;
            await CheckScheduledSync();
        }

        #endregion
    }
}
