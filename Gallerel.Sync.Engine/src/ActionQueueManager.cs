/*
 * Queues local file-system changes as actions and replays them against the server one at a time,
 * keeping the local revision repository in step. Callers go through TryToEnqueueItem, which drops
 * items that are empty, cancelled, under a pending move, repeated at the queue tail, in conflict,
 * not syncable or blocked by the user's role. When a file-system id match shows an item was
 * relocated, it enqueues a rename or move instead of a create or delete. Each enqueue signals an
 * auto-reset event that wakes ProcessActionQueue, the background loop begun by Start, which drains
 * the queue under a pause lock and dispatches each item to a Handle method. A separate conflict
 * dictionary, keyed by full path, blocks enqueues for a path until ResolveConflict uploads or
 * downloads it.
 */
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;
using Gallerel.Utilities.PInvoke;
using Gallerel.Utilities.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable 1591
namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// GetQueue hands out one shared instance, but the constructor is public too, so a separately
    /// built instance has its own queue and conflict dictionary while sharing the static PauseLock.
    /// </summary>
    internal class ActionQueueManager : ActionQueueBase
    {
        #region 'Singleton'

        /// <summary>
        /// Marked volatile so that the unlocked read in GetQueue sees a fully constructed instance
        /// once another thread has published it.
        /// </summary>
        private static volatile ActionQueueManager _singleton;
        /// <summary>
        /// Guards only the creation of the shared instance. It is unrelated to queue processing or
        /// pausing.
        /// </summary>
        private static readonly object Padlock = new object();
        /// <summary>
        /// The lock is static, so every instance shares it. The processing loop holds it for a
        /// whole drain pass, so pause and resume wait for the current pass to finish.
        /// </summary>
        private static readonly AsyncLock PauseLock = new AsyncLock();
        /// <summary>
        /// The arguments are used only by the call that creates the instance. Later calls return
        /// the existing instance and ignore what they pass. The parameter order differs from the
        /// constructor's: revisionInfo and syncEngine are swapped when forwarded.
        /// </summary>
        public static ActionQueueManager GetQueue(IConfiguration config, ILogger logger, IServerFacade serverFacade, SyncEngine syncEngine, IFileInfoRepository revisionInfo, IFoldersToSync foldersToSync)
        {
            // The first check skips the lock once the instance exists. The second check, under the
            // lock, ensures that two threads racing on the first call build only one instance.
            if (null == _singleton)
                lock (Padlock)
                    if (null == _singleton)
                    {
                        // Arguments are passed in the constructor's order, so revisionInfo lands
                        // in the fileInfoRepository parameter and syncEngine in the syncEngine
                        // parameter.
                        _singleton = new ActionQueueManager(config, logger, serverFacade, revisionInfo, syncEngine, foldersToSync);
                    }
            return _singleton;
        }

        #endregion 'Singleton'

        /// <summary>
        /// Holds the path of the item a handler is working on. It is set just before dispatch and
        /// cleared to null after each item, including items whose handler threw.
        /// </summary>
        public string CurrentItemPath { get; private set; }

        #region Construct, Start-Stop, Clear
        /// <summary>
        /// Stores the collaborators and creates an empty queue, an unsignalled wake event, an empty
        /// conflict map and a notifier. Nothing runs until Start is called.
        /// </summary>
        public ActionQueueManager(IConfiguration syncConfig, ILogger logger, IServerFacade serverFacade, IFileInfoRepository fileInfoRepository,  SyncEngine syncEngine, IFoldersToSync foldersToSync)
        {
            _syncConfig = syncConfig;
            _logger = logger;
            _serverFacade = serverFacade;
            _fileInfoRepository = fileInfoRepository;
            _syncEngine = syncEngine;
            _foldersToSync = foldersToSync;
            _actionQueue = new ActionQueue(_logger);
            // Created unsignalled, so the first WaitOne in the loop times out after one second
            // unless something has been enqueued by then.
            _queuedItem = new AutoResetEvent(false);
            _conflicts = new Dictionary<string, ConflictQueueItem>();
            _notifier = new ActionQueueNotifier();
            // Enqueue counts reported by the notifier are forwarded through OnItemsEnqueued to the
            // sync engine.
            _notifier.ItemsEnqueued += OnItemsEnqueued;
        }

        public async Task Start(CancellationTokenSource cancellationTokenSource)
        {
            // Start runs only once. A second call while a background task exists changes neither
            // the token source nor the task. A loop that ended (its token was cancelled by the
            // engine's stop on a lost connection) is started again.
            if(null == BackgroundTask || BackgroundTask.IsCompleted)
            {
                // The token source must be stored before the parameterless Start runs, because the
                // loop delegate reads CancellationTokenSource.Token when it starts.
                CancellationTokenSource = cancellationTokenSource;
                await Start();
            }
        }

        /// <summary>
        /// Hands ProcessActionQueue to the base Start overload as the background work. The guard
        /// repeats the one above, so calling this directly while a loop is still running does
        /// nothing.
        /// </summary>
        public override async Task Start()
        {
            if (null == BackgroundTask || BackgroundTask.IsCompleted)
            {
                // The token is read inside the lambda at the moment the delegate runs, not when
                // this line is reached.
                await Start(async () => await ProcessActionQueue(CancellationTokenSource.Token));
            }
        }

        /// <summary>
        /// Pending actions and conflicts are discarded before the base stop, so items still queued
        /// at that moment are never sent to the server.
        /// </summary>
        public override async Task Stop()
        {
            // Flush the local action queue.
            Clear();
            ClearConflicts();
            await base.Stop();
        }

        /// <summary>
        /// Drops every pending action without handling it. WorkToDo and the notifier are left as
        /// they are.
        /// </summary>
        public void Clear()
        {
            _actionQueue.Clear();
        }

        /// <summary>
        /// Matches by full local path through ActionQueue.Contains. It answers only for items still
        /// waiting, not for the item currently being handled.
        /// </summary>
        public bool IsInQueue(string fullPath)
        {
            return _actionQueue.Contains(fullPath);
        }

        #endregion Construct, Start-Stop, Clear

        #region WorkToDo
        /// <summary>
        /// Is true when items were added or a move operations is in progress.
        /// It is false if no actions were enqueued.
        /// If set to false stops timer for progress information.
        /// </summary>
        public bool Free
        {
            // Both terms are needed. The queue becomes empty at the last Dequeue, before that item
            // is handled, while WorkToDo stays true until the drain pass ends.
            get { return !_actionQueue.Any() && !WorkToDo; }
        }

        private bool _workToDo;
        /// <summary>
        /// Set true by enqueue paths and set false at the end of each drain pass or when an enqueue
        /// is cancelled or refused.
        /// </summary>
        public bool WorkToDo
        {
            get { return _workToDo; }
            set
            {
                // Only real transitions act. Setting the current value again neither logs nor
                // notifies the engine.
                if (_workToDo != value)
                {
                    _logger.WriteLine(Severity.Trace, $"{nameof(ActionQueueManager)} has work to do: {value}");
                    _workToDo = value;
                    if (!_workToDo)
                    {
                        // Each true-to-false transition raises OnSyncCompleted once. This includes
                        // transitions caused by a cancelled or refused enqueue, not only a
                        // finished drain pass.
                        _syncEngine.OnSyncCompleted();
                    }
                }
            }
        }
        #endregion WorkToDo

        #region Pause-Resume

        /// <summary>
        /// Waits for PauseLock, so it returns only after any running drain pass has finished. From
        /// then on, loop iterations skip draining and new items accumulate in the queue.
        /// </summary>
        public async Task PauseHandling()
        {
            using (await PauseLock.LockAsync())
            {
                _pause = true;
            }
        }

        /// <summary>
        /// After clearing the flag, the backlog is drained on the loop's next wake, which comes
        /// from the next enqueue or at the latest after one second.
        /// </summary>
        public async Task ResumeHandling()
        {
            using (await PauseLock.LockAsync())
            {
                _pause = false;
            }
        }

        #endregion Pause-Resume

        #region Main Routine

        /// <summary>
        /// Volatile because it is written by callers of PauseHandling or ResumeHandling and read by
        /// the background loop. Both the reads and writes also happen under PauseLock.
        /// </summary>
        private volatile bool _pause;
        private readonly IConfiguration _syncConfig;
        private readonly ILogger _logger;
        private readonly IFileInfoRepository _fileInfoRepository;
        private readonly IFoldersToSync _foldersToSync;
        private readonly ActionQueue _actionQueue;
        /// <summary>
        /// Signalled on every enqueue to wake the loop. Being auto-reset, one WaitOne consumes the
        /// signal, and several enqueues before a wait collapse into one wake.
        /// </summary>
        private readonly AutoResetEvent _queuedItem;
        /// <summary>
        /// Conflicts are keyed by full local path, the same form as an item's FullPath, so
        /// TryToEnqueueItem can refuse paths still awaiting resolution.
        /// </summary>
        private readonly Dictionary<string, ConflictQueueItem> _conflicts;
        /// <summary>
        /// Counts enqueues, raises ItemsEnqueued, and is reset when the queue runs dry or an
        /// enqueue is cancelled.
        /// </summary>
        private readonly ActionQueueNotifier _notifier;
        private readonly IServerFacade _serverFacade;
        private readonly SyncEngine _syncEngine;

        /// <summary>
        /// Loops until StopRequested, which is set outside this method. The token is passed only to
        /// handlers that take one, so cancelling it does not end the loop by itself. Each iteration
        /// waits for a wake, then drains the whole queue under PauseLock unless paused.
        /// </summary>
        public async Task ProcessActionQueue(CancellationToken cancellationToken)
        {
            while (!StopRequested)
            {
                // The one-second timeout means StopRequested and the pause flag are rechecked at
                // least once a second even when nothing is enqueued.
                _queuedItem.WaitOne(1000);
                // The lock is held across the awaited server calls of the whole pass, which is
                // what makes PauseHandling wait for in-flight work.
                using (await PauseLock.LockAsync())
                {
                    if (!_pause)
                    {
                        // Carries the quota result from one create to the next within this pass.
                        // Once an upload fails for lack of storage, later file creates in the same
                        // pass are not uploaded (folders still are). The flag starts false again
                        // on the next pass.
                        var foldersCreteWasCanceled = false;
                        // Items enqueued by handlers during the pass, such as the Create from
                        // HandleRename, are picked up by this same loop.
                        while (_actionQueue.Any())
                        {
                            var item = _actionQueue.Dequeue();

                            // The notifier is reset as soon as the last item is taken, before that
                            // item is handled.
                            if (!_actionQueue.Any())
                            {
                                _notifier.Reset();
                            }

                            // A null from Dequeue is skipped with no handler call, no log line and
                            // no shell update.
                            if (item != null)
                            {
                                CurrentItemPath = item.FullPath;

                                try
                                {
                                    _logger.WriteLine(Severity.Debug, "Handle action: " + item);
                                    // Actions with no case here do nothing, but the item is still
                                    // logged as handled and the shell is still updated.
                                    switch (item.Action)
                                    {
                                        case QueueAction.Create:
                                            foldersCreteWasCanceled = await HandleCreate(item, foldersCreteWasCanceled, cancellationToken);
                                            break;
                                        case QueueAction.Delete:
                                            await HandleDelete(item);
                                            break;
                                        case QueueAction.Update:
                                            await HandleUpdate(cancellationToken, item);
                                            break;
                                        case QueueAction.Rename:
                                            await HandleRename(item, cancellationToken);
                                            break;
                                        case QueueAction.MoveFolder:
                                            await HandleFolderMove(item.ItemToMoveRevInfo, item.DestinationFolderRevInfo);
                                            break;
                                        case QueueAction.MoveFile:
                                            await HandleFileMove(item.ItemToMoveRevInfo, item.DestinationFolderRevInfo);
                                            break;
                                    }
                                }

                                catch (Exception exception)
                                {
                                    // An exception from one handler is logged and the loop goes on
                                    // with the next item. The failed item is not put back in the
                                    // queue.
                                    _logger.LogException(exception);
                                }
                                _logger.WriteLine(Severity.Trace, "Handled: " + item.Action + " : " + item.Name);
                                // The shell is notified for the item's path after every item,
                                // whether its handler succeeded, did nothing or threw.
                                Shell32.UpdateShell(item.FullPath);
                            }

                            CurrentItemPath = null;

                            // A stop request ends the pass after the current item. Items left in
                            // the queue are cleared by the stop block below rather than handled.
                            if (_actionQueue.Any() && !StopRequested)
                            {
                                continue;
                            }
                            break;
                        }
                        // Reached after every pass that was not paused, including one ended by a
                        // stop request, so OnSyncCompleted fires if work had been flagged.
                        WorkToDo = false;
                        _notifier.Reset();
                    }
                }
                // Checked after releasing PauseLock, so clearing the queue never waits on the
                // pause lock. The while condition then ends the loop.
                if (StopRequested)
                {
                    _logger.WriteLine(Severity.Trace, "Exiting Actions Queue...");
                    bool lockTaken = false;
                    try
                    {
                        // Waits up to five seconds for the queue's monitor. Clear runs whether or
                        // not the monitor was obtained, and Exit runs only if it was.
                        System.Threading.Monitor.TryEnter(_actionQueue, TimeSpan.FromSeconds(5), ref lockTaken);
                        _actionQueue.Clear();
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(_actionQueue);
                        }
                    }
                    _logger.WriteLine(Severity.Trace, "Exited from Queue");
                }
            }
        }

        /// <summary>
        /// Uploads the changed file only when it still exists on disk, is known to the repository,
        /// its parent folder is known too, and its content differs. Any failed precondition just
        /// logs and returns, leaving the repository untouched.
        /// </summary>
        private async Task HandleUpdate(CancellationToken cancellationToken, ActionQueueItem item)
        {
            if (!File.Exists(item.FullPath))
            {
                _logger.WriteLine(Severity.Debug, $"'{item.FullPath}' not a file, no update needed");
            }
            else
            {
                // Repository keys use the rev-info-style form of a path, so each full path is
                // converted before every lookup.
                var riStylePath = _syncConfig.GetRevInfoStylePath(item.FullPath);
                if (!_fileInfoRepository.Contains(riStylePath, true))
                {
                    _logger.WriteLine(Severity.Debug, $"Not updating '{item.FullPath}' not in local cache.");
                }
                else
                {
                    var parentPath = IoUtils.GetParentDirectoryPath(item.FullPath);
                    parentPath = _syncConfig.GetRevInfoStylePath(parentPath);
                    var localFileRevisionInfo = _fileInfoRepository.GetRevInfo(riStylePath);
                    if (!_fileInfoRepository.Contains(parentPath, true))
                    {
                        _logger.WriteLine(Severity.Debug, $"Not updating folder '{localFileRevisionInfo.Path}' not on server yet.");
                    }
                    else
                    {
                        // An MD5 carried by the item is reused. One is computed from the file only
                        // when the item was enqueued without it.
                        if (string.IsNullOrWhiteSpace(item.Md5))
                            item.Md5 = Cryptography.GetMd5(item.FullPath);
                        var parentFolderId = _fileInfoRepository.GetRevInfo(parentPath).FolderId;
                        var fileToUpdateId = localFileRevisionInfo.FileId;
                        var serverFileRevInfo = await _serverFacade.GetFileInfo(parentFolderId, fileToUpdateId);
                        // Uploads when the cached MD5 is empty or the item's MD5 differs from the
                        // server's. For example, an empty cached MD5 always uploads, while a
                        // non-empty cache and an item MD5 equal to the server's skips. The cached
                        // MD5 is never compared to the item's.
                        if (string.IsNullOrEmpty(localFileRevisionInfo.Md5Sum) || item.Md5 != serverFileRevInfo.Md5Sum)
                        {
                            var fileName = Path.GetFileName(item.Name);
                            _logger.WriteLine(Severity.Debug, $"Updating file '{riStylePath}'");
                            _syncEngine.OnUploading(item.FullPath);
                            // The parent folder id is looked up again from the repository rather
                            // than reusing parentFolderId, which holds the same lookup.
                            var operationState = await _serverFacade.UploadFile(_fileInfoRepository.GetRevInfo(parentPath).FolderId, item.FullPath, fileName, cancellationToken, item.Md5);
                            if (operationState.Success)
                            {
                                var fileInfo = new FileInfo(item.FullPath);
                                // Size and last write time are read from disk after the upload, so
                                // they describe the file as it stands once the upload call
                                // returns.
                                localFileRevisionInfo.UpdateWithUploadedFile(operationState.State,
                                                                                item.FullPath,
                                                                                item.Md5,
                                                                                fileInfo.Length,
                                                                                fileInfo.LastWriteTime);
                                _syncEngine.OnServerFileUpdated(item.FullPath);
                            }
                            else
                            {
                                // Avoid enqueuing file to upload again. Download will queue the file.
                                _syncEngine.AddOrRemoveFromNotSyncableList(localFileRevisionInfo, true);
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Debug, $"Not updating '{localFileRevisionInfo.Path}' the MD5 {item.Md5} is the same as in the previous version");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only paths known to the repository are deleted on the server. An unknown path is
        /// silently ignored, since there is no server id to address.
        /// </summary>
        private async Task HandleDelete(ActionQueueItem item)
        {
            var riStylePath = _syncConfig.GetRevInfoStylePath(item.FullPath);
            if (_fileInfoRepository.Contains(riStylePath, true))
            {
                _syncEngine.OnDeletingOnServer(item.FullPath); 
                var revInfo = _fileInfoRepository.GetRevInfo(riStylePath);
                if (revInfo.IsFolder)
                {
                    // For a folder, the repository entry and all its children are removed after
                    // the call whatever the result. An ERR_ACCESS_USER error only adds a failure
                    // notification on top.
                    var deleteResult = await _serverFacade.RemoveFolder(revInfo.FolderId, revInfo.Path);

                    // A null result counts as success here. Error codes other than ERR_ACCESS_USER
                    // fall through the switch without effect.
                    if(deleteResult != null && !string.IsNullOrEmpty(deleteResult.EAPIError))
                    {
                        switch (deleteResult.EAPIError)
                        {
                            case "ERR_ACCESS_USER":
                                _syncEngine.OnDeleteOnServerFailed(deleteResult);
                                break;
                        }
                    }

                    _fileInfoRepository.RemoveWithChildren(revInfo);
                }
                else
                {
                    // For a file, a null result means it was removed on the server, so only its
                    // own repository entry is dropped. A non-null result with an empty error
                    // changes nothing.
                    var deleteResult = await _serverFacade.RemoveFile(revInfo.FolderId, revInfo.FileId, item.FullPath);
                    if (deleteResult == null)
                    {
                        // If the file was removed from the SSC workspace, 
                        // the FIR info has to be removed on the client side.
                        _fileInfoRepository.Remove(riStylePath);
                    }
                    else if (!string.IsNullOrEmpty(deleteResult.EAPIError))
                    {
                        // ERR_ACCESS_USER notifies the engine and forgets the entry locally. Any
                        // other error keeps the entry and marks it not syncable through
                        // AddOrRemoveFromNotSyncableList.
                        switch (deleteResult.EAPIError)
                        {
                            case "ERR_ACCESS_USER":
                                _syncEngine.OnDeleteOnServerFailed(deleteResult);
                                _fileInfoRepository.Remove(riStylePath);
                                break;
                            default:
                                _syncEngine.AddOrRemoveFromNotSyncableList(revInfo, true);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the quota flag it was given, set to true if this upload failed for lack of
        /// storage, so the caller can pass it into the next create.
        /// </summary>
        private async Task<bool> HandleCreate(ActionQueueItem item, bool quotaExceeded, CancellationToken cancellationToken)
        {
            var riStylePath = _syncConfig.GetRevInfoStylePath(item.FullPath);
            // Both paths derive from the rev-info-style path. The file branch below converts
            // parentPath once more before using it, while the folder branches use it as computed
            // here.
            var parentPath = IoUtils.GetParentDirectoryPath(riStylePath);

            if (!_fileInfoRepository.Contains(riStylePath, true))
            {
                // When AddedSecondAgo is true, this blocks the worker thread for one second before
                // looking at the disk. A short-lived file can vanish meanwhile and end in the
                // final else branch.
                if (item.AddedSecondAgo())
                {
                    Thread.Sleep(1000);
                }

                // A true quota flag skips the file upload. The item then fails the
                // Directory.Exists test and is logged and dropped by the last branch.
                if (File.Exists(item.FullPath) && !quotaExceeded)
                {
                    parentPath = _syncConfig.GetRevInfoStylePath(parentPath);
                    if (_fileInfoRepository.Contains(parentPath, true))
                    {
                        _syncEngine.OnUploading(item.FullPath);

                        var parentFolder = _fileInfoRepository.GetRevInfo(parentPath);
                        var fileName = Path.GetFileName(item.Name);
                        // New files are uploaded with an empty MD5 argument, unlike updates, which
                        // pass the computed hash.
                        var state = await _serverFacade.UploadFile(parentFolder.FolderId, item.FullPath, fileName, cancellationToken, "");

                        if (state.Success)
                        {
                            // The new entry is keyed by the path the server returns in the upload
                            // state, not by riStylePath.
                            _fileInfoRepository.Add(state.State.Path, state.State);
                            _syncEngine.OnUploadCompleted(item.FullPath);
                        }
                        else
                        {
                            // Only ERR_SYSTEM_NO_STORAGE_AVAILABLE raises the quota flag and asks
                            // the engine to clear its message queue. Other failures are silently
                            // dropped.
                            if (state.ErrorCode == "ERR_SYSTEM_NO_STORAGE_AVAILABLE")
                            {
                                quotaExceeded = true;
                                _syncEngine.OnMessageQueueClearRequested();
                            }

                        }
                    }
                    else
                    {
                        _logger.WriteLine(Severity.Trace, "folder has not been added");
                    }
                }
                else if (Directory.Exists(item.FullPath))
                {
                    // A path containing the separator is a nested folder and needs its parent in
                    // the repository. A path without one is created at top level with the third
                    // argument true and no parent id. For example, "A" goes the top-level way,
                    // while "A" + separator + "B" needs "A" cached first.
                    if (riStylePath.IndexOf(Sync.Common.Utilities.RevInfoHelper.DirectorySeparatorChar) >= 0)
                    {
                        if (_fileInfoRepository.Contains(parentPath, true))
                        {
                            _syncEngine.OnUploading(item.FullPath);

                            var parentFolderId = _fileInfoRepository.GetRevInfo(parentPath).FolderId;

                            var folderName = Path.GetFileName(item.Name);
                            // The third argument false and the parent folder id mark this as a
                            // child-folder creation, in contrast to the top-level call below.
                            var state = await _serverFacade.UploadFolder(folderName, _syncConfig.GetRevInfoStylePath(item.FullPath), false, parentFolderId);

                            if (state.SuccessCode == UploadFolderSuccessCode.Created)
                            {
                                var folder = state.State;
                                // A non-root folder inherits the ContinuousSync setting of its
                                // parent entry.
                                if (!folder.IsRoot)
                                {
                                    var parentRevInfo = _fileInfoRepository.GetParentRevInfo(folder);
                                    folder.ContinuousSync = parentRevInfo.ContinuousSync;
                                }

                                _fileInfoRepository.Add(folder.Path, folder);
                                _syncEngine.OnUploadCompleted(item.FullPath);
                                _logger.WriteLine(Severity.Trace, $"Folder {folderName} uploaded id: {folder.FolderId}");
                            }
                            else
                            {
                                if (UploadFolderSuccessCode.FolderConflict == state.SuccessCode)
                                {
                                    // On FolderConflict, the local directory is deleted with all
                                    // its contents. No repository entry is added.
                                    Directory.Delete(item.FullPath, true);
                                }
                                else
                                {
                                    _logger.WriteLine(Severity.Debug, $"Adding CreateChildFolder FAILED:");
                                }
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Trace, "parent folder not added");
                        }
                    }
                    else
                    {
                        var folderName = Path.GetFileName(item.Name);
                        _syncEngine.OnUploading(item.FullPath);
                        // Creates the folder at top level: the third argument is true and no
                        // parent id is passed. The success and conflict handling below mirrors the
                        // nested case.
                        var state = await _serverFacade.UploadFolder(folderName, _syncConfig.GetRevInfoStylePath(item.FullPath), true, null);
                        if (state.SuccessCode == UploadFolderSuccessCode.Created)
                        {
                            var folder = state.State;
                            if (!folder.IsRoot)
                            {
                                var parentRevInfo = _fileInfoRepository.GetParentRevInfo(folder);
                                folder.ContinuousSync = parentRevInfo.ContinuousSync;
                            }
                            _fileInfoRepository.Add(folder.Path, folder);
                            _syncEngine.OnUploadCompleted(item.FullPath);
                            _logger.WriteLine(Severity.Trace, $"Folder {folderName} uploaded id: {folder.FolderId}");
                        }
                        else
                        {
                            if (UploadFolderSuccessCode.FolderConflict == state.SuccessCode)
                            {
                                Directory.Delete(item.FullPath, true);
                            }
                            else
                            {
                                _logger.WriteLine(Severity.Error, $"Adding UploadFolder Failed: {folderName}");
                            }
                        }
                    }
                }
                else
                {
                    // Neither file nor directory exists any more, so the action is dropped without
                    // any server call.
                    _logger.WriteLine(Severity.Trace, $"The file '{riStylePath}' was added to the action queue, but now doesn't exist in the FileInfoRepository and on the HD. Considered as a short-lived temp. Action ignored.");
                }
            }
            else
            {
                _logger.WriteLine(Severity.Debug, "File already in cache data");
            }
            return quotaExceeded;
        }

      
        /// <summary>
        /// A rename with identical old and new paths is ignored. A rename of a cached item becomes
        /// a server rename of the folder or file. A rename whose old path is unknown is turned into
        /// a Create for the new path.
        /// </summary>
        private async Task HandleRename(ActionQueueItem item, CancellationToken cancellationToken)
        {
            if (item.OldFullPath != item.FullPath)
            {
                _logger.WriteLine(Severity.Debug, "Rename: " + item.OldFullPath + " to " + item.FullPath);
                var oldRiPath = _syncConfig.GetRevInfoStylePath(item.OldFullPath);
                if (_fileInfoRepository.Contains(oldRiPath, true))
                {
                    RevInfo rev = _fileInfoRepository.GetRevInfo(oldRiPath);
                    string wsId = rev.FolderId;

                    string itemName = Path.GetFileName(item.Name);
                    string newRiPath = _syncConfig.GetRevInfoStylePath(item.FullPath);

                    // Folders are renamed by their folder id. A file is renamed only if it already
                    // has a server FileId. A cached file without one is left untouched.
                    if (rev.IsFolder)
                    {
                        await RenameFolder(oldRiPath, itemName, wsId, rev, newRiPath);
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(rev.FileId))
                        {
                            _logger.WriteLine(Severity.Debug, "Rename: Uploading new name on server");
                            await RenameFile(oldRiPath, newRiPath, item.OldFullPath, item.FullPath, rev, cancellationToken);
                        }
                    }
                }
                else
                {
                    _logger.WriteLine(Severity.Debug, "Rename: No delete - file is not in the cache");
                    _logger.WriteLine(Severity.Debug, "No rename, old file not in cache: " + item.OldFullPath);
                    _logger.WriteLine(Severity.Debug, "Rename: Uploading new name on server");
                    // If a configured folder to sync carries the old name, it is removed from that
                    // list before the new path is enqueued as a create.
                    if (_foldersToSync.FoldersToSync.Any(f => f.Name.Equals(item.OldName, StringComparison.InvariantCulture)))
                    {
                        _foldersToSync.RemoveUserFoldersToSync(item.OldName);
                    }
                    // Goes through every enqueue filter again. Because the drain loop continues
                    // while the queue is non-empty, the Create is normally handled later in the
                    // same pass.
                    TryToEnqueueItem(QueueAction.Create, item.Name, item.FullPath, null, null, cancellationToken);
                }
            }
            else
            {
                _logger.WriteLine(Severity.Debug, "No Rename. OldName == Name: " + item.OldFullPath + " to " + item.FullPath);
            }
        }

        /// <summary>
        /// Notifies the engine first; a failure there is only logged so it cannot stop the server
        /// call. A null result means success, and the entry is re-keyed from oldRiPath to newRiPath
        /// with its Path updated.
        /// </summary>
        private async Task RenameFile(string oldRiPath, string newRiPath, string oldFullPath, string newFullPath, RevInfo rev, CancellationToken cancellationToken)
        {
            _logger.WriteLine(Severity.Debug, "Rename File with API");
            try
            {
                _syncEngine.OnRenamingFileOnServer(oldRiPath, newRiPath, rev.FileId);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }

            try
            {
                var failed = await _serverFacade.RenameFile(rev.FileId, newRiPath, cancellationToken);
                if (failed == null)
                {
                    _fileInfoRepository.Remove(oldRiPath);
                    rev.Path = newRiPath;
                    _fileInfoRepository.Add(newRiPath, rev);
                    _syncEngine.OnRenameCompleted(oldRiPath, newRiPath, rev.FileId);
                }
                else
                {
                    // In case of failure revert the rename
                    if(!string.IsNullOrEmpty(failed.EAPIError))
                    {
                        // For ERR_ENTITY_VIRUS_FOUND and ERR_ACCESS_USER, the local file is moved
                        // back from the new to the old full path without watchers, so the disk
                        // again matches the server.
                        switch (failed.EAPIError)
                        {
                            case "ERR_ENTITY_VIRUS_FOUND":
                            case "ERR_ACCESS_USER":
                                _syncEngine.RenameFileWithoutWatchers(newFullPath, oldFullPath);
                                break;
                        }
                    }

                    // The failure object is stamped with the file id and the old path before being
                    // passed on, so the engine reports the failure against the name the server
                    // still has.
                    failed.FileId = rev.FileId;
                    failed.Path = oldRiPath;

                    _syncEngine.OnRenameOnServerFailed(failed);
                }
            }
            catch (Exception ex)
            {
                // When the server call throws, the path and id overload reports the failure
                // instead of the failure-object overload.
                _syncEngine.OnRenameOnServerFailed(oldRiPath, rev.FileId);
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// Same shape as RenameFile, but success comes from a boolean. The sub-keys under the
        /// folder are re-keyed too, and the name sent to the server may differ from the local name.
        /// </summary>
        private async Task RenameFolder(string oldRiPath, string newFName, string wsId, RevInfo rev, string newRiPath)
        {
             _logger.WriteLine(Severity.Debug, "Rename Folder with API");
            try
            {
                _syncEngine.OnRenamingFolderOnServer(oldRiPath, newFName, wsId);
            }
            catch(Exception exception)
            {
                _logger.LogException(exception);           
            }

            try
            {
                string name = newFName;
                // For a top-level shared folder created by another user, the shared-by suffix
                // built from SharedByLeft and SharedByRight is stripped. The server then receives
                // the bare name, which is also stored as ServerFolderName.
                if (rev.IsTopShared && rev.Creator.UserId.ToString(CultureInfo.InvariantCulture) != _syncConfig.User)
                {
                    name = Helper.DeleteSharedBySuffix(name, _syncConfig.SharedByLeft, _syncConfig.SharedByRight);
                }
                // The rename is sent only when the workspace reports itself syncable. Otherwise
                // the check's own Success flag decides whether the local rename is recorded.
                var sskWsSyncable = await _serverFacade.IsFolderSyncable(wsId);
                bool renameCompleted;

                if(sskWsSyncable.State)
                {
                    renameCompleted = await _serverFacade.RenameFolder(name, wsId.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Fake success for SSC/blocked WS; a check that failed is no answer.
                    renameCompleted = sskWsSyncable.Success;
                }

                if (renameCompleted)
                {
                    _fileInfoRepository.Remove(oldRiPath);
                    rev.Path = newRiPath;
                    rev.ServerFolderName = name;
                    _fileInfoRepository.Add(newRiPath, rev);
                    // After the folder's own entry moves, AdjustSubKeysOnRename re-keys the
                    // entries beneath it from the old prefix to the new one.
                    _fileInfoRepository.AdjustSubKeysOnRename(newRiPath, oldRiPath);
                    _syncEngine.OnRenameCompleted(oldRiPath, newRiPath, wsId);
                }
                else
                {
                    _syncEngine.OnRenameOnServerFailed(oldRiPath, wsId);
                }
            }
            catch (Exception ex)
            {
                _syncEngine.OnRenameOnServerFailed(oldRiPath, wsId);
                _logger.LogException(ex);
            }
        }

        /// <summary>
        /// Notifies the engine, then performs the server move under the engine-wide
        /// SyncEngine.AsyncLock. Ids are parsed with int.Parse, so a non-numeric id throws and is
        /// reported through the exception path.
        /// </summary>
        private async Task HandleFolderMove(RevInfo folder, RevInfo newParentFolder)
        {
            _logger.WriteLine(Severity.Debug, $"Moving folder '{folder.Path}' to the new location '{newParentFolder.Path}'");
            _syncEngine.OnMovingFolder(folder.Path, newParentFolder.Path);

            using (await SyncEngine.AsyncLock.LockAsync())
            {
                try
                {
                    var completedOperation = await _serverFacade.MoveFolder(int.Parse(folder.FolderId), int.Parse(newParentFolder.FolderId));

                    if (completedOperation.Success == true)
                    {
                        // The destination's rev-info-style path decides IsRoot below: the moved
                        // folder becomes root when this equals the configured SyncFolder.
                        var removeFistPart = _syncConfig.GetRevInfoStylePath(newParentFolder.Path);
                        var newRIPath = _syncConfig.GetRevInfoStylePath(Path.Combine(newParentFolder.Path, Path.GetFileName(folder.Path)));
                        // The old folder id is kept before FolderId is overwritten with the id
                        // from the move result, so the completion event can report it.
                        var folderId = folder.FolderId;

                        folder.FolderId = completedOperation.State;
                        folder.ParentId = newParentFolder.FolderId;
                        folder.IsRoot = removeFistPart.Equals(_syncConfig.SyncFolder, StringComparison.InvariantCulture);
                        folder.ContinuousSync = newParentFolder.ContinuousSync;
                        // The updated entry is stored under its old key first. AdjustKeysOnRename
                        // then moves it and its keys to newRIPath, and Save persists the
                        // repository.
                        _fileInfoRepository.SetRevInfo(folder.Path, folder);
                        _fileInfoRepository.AdjustKeysOnRename(folder.Path, newRIPath, string.Empty, string.Empty, null);
                        _fileInfoRepository.Save(false);

                        _syncEngine.OnMoveFolderCompleted(folder.Path, newParentFolder.Path, folderId);
                    }
                    else
                    {
                        _syncEngine.OnMoveFailed(folder.Path, newParentFolder.Path);
                    }
                }
                catch (Exception exception)
                {
                    _syncEngine.OnMoveFailed(folder.Path, newParentFolder.Path, exception);
                    _logger.LogException(exception);
                }
            }
        }

        /// <summary>
        /// Mirrors HandleFolderMove for a single file. A result whose Success is not true changes
        /// nothing and raises no event; only an exception is reported as a failed move.
        /// </summary>
        private async Task HandleFileMove(RevInfo file, RevInfo newParentFolder)
        {
            _logger.WriteLine(Severity.Debug, $"Moving file '{file.Path}' to the new location '{newParentFolder.Path}'");
            var name = Path.GetFileName(file.Path);
            _syncEngine.OnMovingFile(name, newParentFolder.Path);

            using (await SyncEngine.AsyncLock.LockAsync())
            {
                try
                {
                    var completedOperation = await _serverFacade.MoveFile(int.Parse(file.FileId), int.Parse(newParentFolder.FolderId));

                    if (completedOperation.Success == true)
                    {
                        var newRIPath = _syncConfig.GetRevInfoStylePath(Path.Combine(newParentFolder.Path, Path.GetFileName(file.Path)));
                        // The move result's state is handed to AdjustKeysOnRename along with the
                        // old and new keys. The entry keeps its other fields.
                        _fileInfoRepository.AdjustKeysOnRename(file.Path, newRIPath, string.Empty, string.Empty, completedOperation.State);
                        _syncEngine.OnMoveFileCompleted(name, newParentFolder.Path);
                    }
                }
                catch (Exception exception)
                {
                    _syncEngine.OnMoveFailed(file.Path, newParentFolder.Path, exception);
                    _logger.LogException(exception);
                }
            }
        }

        /// <summary>
        /// Called by the notifier with its count of enqueued items, which is forwarded unchanged to
        /// the sync engine.
        /// </summary>
        private void OnItemsEnqueued(uint itemsCount)
        {
            _syncEngine.OnItemsEnqueuedForSync(itemsCount);
        }

        /// <summary>
        /// Runs a chain of checks, each of which may log and return without enqueuing. It may also
        /// act locally instead, by renaming a file back, moving it aside, removing repository
        /// entries or showing a message. callerMemberName is filled in by the compiler attribute
        /// and used only in the log.
        /// </summary>
        public void TryToEnqueueItem(QueueAction action, string name, string fullPath, string oldName, string oldFullPath, CancellationToken cancellationToken,
            string md5 = null, [CallerMemberName]string callerMemberName = "")
        {
            _logger.WriteLine(Severity.Trace, $"ActionQueueManager Enqueueing action from {callerMemberName}: {action} '{fullPath}'");
            // An empty or whitespace path is refused before any flag changes.
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"fullPath is null"}");
                return;
            }

            // A CancellationToken.None token skips this check. A cancelled token resets WorkToDo
            // and the notifier even though nothing was enqueued.
            if (cancellationToken != CancellationToken.None && cancellationToken.IsCancellationRequested)
            {
                WorkToDo = false;
                _notifier.Reset();
                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"Cancellation Requested"}");
                return;
            }

            //If at any moment we identify that the item was moved, we should not add/remove any action for the the moved parent/children.
            if (_actionQueue.Any(a => a.FullPath.Equals(fullPath) && (a.Action == QueueAction.MoveFolder || a.Action == QueueAction.MoveFile)))
            {
                // The path must equal the moved item's path exactly. The refused action is dropped
                // here and not stored for later.
                _logger.WriteLine(Severity.Debug, $"A move operation for this entity is in progress! Action {action} for the '{fullPath}' is postponed.");
                return;
            }

            //Skip if the same action enqueued last time.
            if (_actionQueue.SameActionAtTail(action, fullPath))
            {
                // Only an identical action and path at the tail of the queue is skipped. The same
                // action earlier in the queue does not stop a new enqueue.
                return;
            }

            //skip if file in conflict
            if (_conflicts.ContainsKey(fullPath))
            {
                // Paths waiting in the conflict dictionary get no actions until the conflict is
                // removed or resolved.
                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: File '{fullPath}' in the Conflicts queue");
                return;
            }

            var riStylePath = _syncConfig.GetRevInfoStylePath(fullPath);
            // This may be null for an item the repository does not know yet, such as a newly
            // created file. The switch below handles null per action.
            var revInfo = _fileInfoRepository.GetRevInfo(riStylePath);
 
            // Only the NotInAllowFileTypes reason blocks the enqueue here. Entries listed for
            // other reasons still pass.
            if (_syncEngine.NotSyncableFiles.Contains(ReasonNotToSync.NotInAllowFileTypes, riStylePath))
            {
                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"NotSyncableFile"}");
                return;
            }

            string riPathOfOldFileName = _syncConfig.GetRevInfoStylePath(oldFullPath);
            // Guarded on the converted old path, so calls without an old path skip both the
            // not-syncable test and the fallback below.
            if (!string.IsNullOrWhiteSpace(riPathOfOldFileName))
            {
                // Skip queueing file rename in case item is in the not syncable files list.
                if (_syncEngine.NotSyncableFiles.Contains(ReasonNotToSync.NotInAllowFileTypes, riPathOfOldFileName))
                {
                    _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"NotSyncableFile"}");
                    return;
                }

                // fix in case a file is moved from the local sync folder to a shared folder
                var revInfoPrevious = _fileInfoRepository.GetRevInfo(riPathOfOldFileName);
                // For a rename whose new path is not cached but whose old path is, the old entry
                // stands in, so the role and lock checks below apply to the item being renamed.
                if (null != revInfoPrevious && null == revInfo && action == QueueAction.Rename)
                {
                    revInfo = revInfoPrevious;
                }
            }

            // skip if file is for deletion and the same thing in queue (not looking for just a parent folder now, not to miss a repeating deletion second time the folder was recreated )
            if (QueueAction.Delete == action && _actionQueue.IsParentFolderInQueueForDeletion(fullPath))
            {
                _logger.WriteLine(Severity.Trace, $"Enqueueing action canceled: {"Parent Folder In Queue For Deletion"}");
                return;
            }

            // Create, Delete, Rename and Update have checks here. Any other action, including the
            // move actions, passes straight to the enqueue.
            switch (action)
            {
                case QueueAction.Create:
                    {
                        // WorkToDo is raised before the checks. Every refusal inside this case
                        // sets it back to false, and a relocation found by the search keeps it.
                        WorkToDo = true;

                        //Move such as rename can be reported by the new locations, in this case we should not create such file/folder, we should move it from the old location.
                        var isFolder = (File.GetAttributes(fullPath) & FileAttributes.Directory) == FileAttributes.Directory;
                        // isFolder above comes from File.GetAttributes, which throws when fullPath
                        // no longer exists. That exception leaves this method with WorkToDo
                        // already set to true.
                        var fileSystemId = IoUtils.GetOSFileSystemId(fullPath, isFolder);
                        // Scans every repository entry for the same OS file-system id. A match
                        // means the "new" item is a known one reported at its new location.
                        var foundPreviousEntityLocation = _fileInfoRepository.Values.FirstOrDefault(r=>r.FileSystemId == fileSystemId);
                        if (foundPreviousEntityLocation != null)
                        {
                            // When the search finds the item on disk, a rename or move was
                            // enqueued instead, and the create is dropped. If the search fails,
                            // the create goes ahead.
                            if (TrySearchAndMoveItem(foundPreviousEntityLocation, fullPath))
                            {
                                return;
                            }
                        }

                        // Three role checks follow: on the item's own path, on its parent entry's
                        // role, and on the parent path. Each refusal shows a message through
                        // HandleLimitedUserCreate instead of uploading.
                        if (!_fileInfoRepository.CanCreate(riStylePath))
                        {
                            HandleLimitedUserCreate(fullPath, riStylePath);
                            _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"LimitedUser"}");
                            WorkToDo = false;
                            return;
                        }

                        var parentRevInfo = _fileInfoRepository.GetParentRevInfo(revInfo);
                        if (null != parentRevInfo && !parentRevInfo.UserRole.CanCreate)
                        {
                            HandleLimitedUserCreate(fullPath, parentRevInfo.Path);
                            _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"false == parentRevInfo.UserRole.CanCreate"}");
                            WorkToDo = false;
                            return;
                        }

                        var parentFolder = IoUtils.GetParentDirectoryPath(riStylePath);
                        if (!string.IsNullOrEmpty(parentFolder) && !_fileInfoRepository.CanCreate(parentFolder))
                        {
                            HandleLimitedUserCreate(fullPath, parentFolder);
                            _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"parent folder Role limitations"}");
                            WorkToDo = false;
                            return;
                        }
                        break;
                    }
                case QueueAction.Delete:
                    {
                        // Checks run in order: relocation, delete rights, own folder, locked by
                        // another user, locked by this user. Each hit after the first removes
                        // repository data and shows a message instead of deleting on the server.
                        if (null != revInfo)
                        {
                            //Locally we do not report a delete event "rename out of tree", it avoids the case where Word creates the new document, and we remove the document just after creation, before validation. Note this is also true for shared folders where validation is longer.
                            if(TrySearchAndMoveItem(revInfo, fullPath))
                            {
                                // A delete that turns out to be a move out of this folder is
                                // replaced by the enqueued rename or move.
                                return;
                            }

                            // The && binds tighter than ||, so this reads as a folder lacking
                            // CanDeleteFolder, or a file lacking CanDeleteFile. The entry and its
                            // children are then forgotten locally, and the server copy is kept.
                            if (revInfo.IsFolder && (false == revInfo.UserRole.CanDeleteFolder) ||
                                (!revInfo.IsFolder && (false == revInfo.UserRole.CanDeleteFile)))
                            {
                                _fileInfoRepository.RemoveWithChildren(revInfo);
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.DownloaderDelete, _syncConfig.GetRevInfoStylePath(fullPath));
                                _syncEngine.OnDisplayMessage(message);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }

                            // Deleting the user's own folder is never sent to the server. Only the
                            // local repository entries are dropped.
                            if (revInfo.IsMyFolder)
                            {
                                _fileInfoRepository.RemoveWithChildren(revInfo);
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.DeleteMyFolder, _syncConfig.GetRevInfoStylePath(fullPath));
                                _syncEngine.OnDisplayMessage(message);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }

                            // For a file locked by another user, only its own repository entry is
                            // removed, not children, and the server copy is kept.
                            if (revInfo.IsLockedByOtherUser(_syncConfig.User))
                            {
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.LockedByOtherUserFileDeleted, _syncConfig.GetRevInfoStylePath(fullPath), revInfo.LockOwnerName);
                                _syncEngine.OnDisplayMessage(message);
                                _fileInfoRepository.Remove(revInfo.Path);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }

                            if (revInfo.IsLockedByUser(_syncConfig.User))
                            {
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.LockedFileDeleted, _syncConfig.GetRevInfoStylePath(fullPath), revInfo.LockOwnerName);
                                _syncEngine.OnDisplayMessage(message);
                                _fileInfoRepository.Remove(revInfo.Path);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }
                        }
                        else
                        {
                            // An unknown path is still enqueued as a delete. HandleDelete will
                            // then skip it, because the path is not in the repository.
                            _logger.WriteLine(Severity.Warning, $"revInfo = null for the '{riStylePath}' in QueueAction.Delete");
                        }
                        break;
                    }
                case QueueAction.Rename:
                    {
                        // Pending deletes for the old path are removed first, so an earlier delete
                        // event for the same item cannot remove it after it is renamed.
                        _actionQueue.RemovePreviousDeletesForThisItemInQueue(oldFullPath);

                        if (null != revInfo)
                        {
                            // A folder without CanRenameFolder, or a file lacking CanCreate or
                            // lacking a CanDeleteFile of exactly true, is renamed back on disk to
                            // its old path. The server is not asked.
                            if (!revInfo.UserRole.CanRenameFolder && revInfo.IsFolder
                                || ((!revInfo.IsFolder) && (false == revInfo.UserRole.CanCreate || true != revInfo.UserRole.CanDeleteFile)))
                            {
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.DownloaderRename, _syncConfig.GetRevInfoStylePath(fullPath), _syncConfig.GetRevInfoStylePath(oldFullPath));
                                _syncEngine.OnDisplayMessage(message);
                                RenameFolderOrFile(fullPath, oldFullPath);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }

                            // Renaming the user's own folder is undone locally, like the role
                            // check above.
                            if (revInfo.IsMyFolder)
                            {
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.RenameMyFolder, _syncConfig.GetRevInfoStylePath(fullPath), _syncConfig.GetRevInfoStylePath(fullPath));
                                _syncEngine.OnDisplayMessage(message);
                                RenameFolderOrFile(fullPath, oldFullPath);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }

                            // A lock held by another user or by this user also undoes the rename
                            // on disk and shows the matching message.
                            if (revInfo.IsLockedByOtherUser(_syncConfig.User))
                            {
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.LockedByOtherUserFileRenamed, _syncConfig.GetRevInfoStylePath(fullPath), revInfo.LockOwnerName);
                                _syncEngine.OnDisplayMessage(message);
                                RenameFolderOrFile(fullPath, oldFullPath);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }

                            if (revInfo.IsLockedByUser(_syncConfig.User))
                            {
                                var message = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.LockedFileRenamed, _syncConfig.GetRevInfoStylePath(fullPath));
                                _syncEngine.OnDisplayMessage(message);
                                RenameFolderOrFile(fullPath, oldFullPath);
                                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {message}");
                                return;
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Debug, $"revInfo = null for the '{riStylePath}' in QueueAction.Rename");
                        }
                        break;
                    }
                case QueueAction.Update:
                    {
                        if (null != revInfo)
                        {
                            var isLockedByOtherUser = revInfo.IsLockedByOtherUser(_syncConfig.User);
                            // Either condition keeps the change off the server. The edited file is
                            // moved aside to a new name and the original path is forgotten in the
                            // repository.
                            if ((false == revInfo.UserRole.CanUpdate) || isLockedByOtherUser)
                            {
                                // The side name comes from IoUtils.AddNumericExtension applied to
                                // the full path.
                                var newFileName = IoUtils.AddNumericExtension(fullPath, "");
                                var messageToShow = string.Empty;
                                try
                                {
                                    _logger.WriteLine(Severity.Debug, $"Attempting to rename '{fullPath}' to '{newFileName}'");

                                    // Watchers are off during the move so the rename does not come
                                    // back as new events. The inner finally turns them on again
                                    // even if the move throws.
                                    _syncEngine.DisableWatchers(false);
                                    try
                                    {
                                        File.Move(fullPath, newFileName);
                                    }
                                    finally
                                    {
                                        _syncEngine.EnableWatchers();
                                    }

                                    _fileInfoRepository.Remove(riStylePath);

                                    // When both conditions hold, the no-permission branch wins and
                                    // the side copy is listed as not syncable for
                                    // NoUpdatePermission, unless already listed.
                                    if (false == revInfo.UserRole.CanUpdate)
                                    {
                                        if (!_syncEngine.NotSyncableFiles.Contains(newFileName))
                                        {
                                            _syncEngine.NotSyncableFiles.AddOrUpdate(ReasonNotToSync.NoUpdatePermission, newFileName);
                                        }

                                        messageToShow = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.DownloaderUpdate, riStylePath, _syncConfig.GetRevInfoStylePath(IoUtils.GetParentDirectoryPath(fullPath)));
                                        _syncEngine.OnDisplayMessage(messageToShow);
                                    }
                                    else if (isLockedByOtherUser)
                                    {
                                        messageToShow = string.Format(Gallerel.L10N.StringRepository.Resources.Common.CommonResource.LockedByOtherUserFileUpdated, riStylePath, revInfo.LockOwnerName, _syncConfig.GetRevInfoStylePath(newFileName));
                                        _syncEngine.OnDisplayMessage(messageToShow);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    _logger.LogException(exception);
                                }

                                // The log uses the user message when one was built. Otherwise, for
                                // instance after an exception in the move, it uses a fixed text.
                                _logger.WriteLine(Severity.Debug, string.IsNullOrWhiteSpace(messageToShow) ? "Enqueueing action canceled: false == revInfo.UserRole.CanUpdate || isLockedByOtherUser" : $"Enqueueing action canceled: {messageToShow}");
                                return;
                            }
                        }
                        else
                        {
                            _logger.WriteLine(Severity.Debug, $"revInfo = null for the '{riStylePath}' in QueueAction.Update");
                        }
                        break;
                    }
            }

            // Reached only when no check returned early.
            WorkToDo = true;
            // The folder flag comes from the repository entry. Items unknown to it are queued as
            // files.
            var isFolderQueueItem = false;
            if (null  != revInfo)
            {
                isFolderQueueItem = revInfo.IsFolder;
            }
            _actionQueue.Enqueue(new ActionQueueItem(action, isFolderQueueItem, name, fullPath, oldName, oldFullPath, DateTime.Now, md5));
            // Wakes the processing loop and counts the enqueue for the notifier.
            _queuedItem.Set();
            _notifier.RegisterEnqueue();

            // A token cancelled during the checks leaves the item in the queue but resets WorkToDo
            // and the notifier, and skips the shell update.
            if (cancellationToken != CancellationToken.None && cancellationToken.IsCancellationRequested)
            {
                WorkToDo = false;
                _notifier.Reset();
                _logger.WriteLine(Severity.Debug, $"Enqueueing action canceled: {"Cancellation Requested"}");
                return;
            }

            Shell32.UpdateShell(fullPath);
        }

        /// <summary>
        /// Gives up at once without a file-system id, a stored path or a new path. Otherwise the
        /// search starts at SecureContainerFolder when it is set, else at SyncFolder.
        /// </summary>
        private bool TrySearchAndMoveItem(RevInfo revInfoForPreviousLocation, string newFullPath)
        {

            if (null == revInfoForPreviousLocation || revInfoForPreviousLocation.FileSystemId == 0 || string.IsNullOrWhiteSpace( revInfoForPreviousLocation.Path) || string.IsNullOrEmpty(newFullPath))
            {
                return false;
            }

            _logger.WriteLine(Severity.Trace, $"Searching new item in other folders {revInfoForPreviousLocation}");

            var parentFolder = string.IsNullOrEmpty(_syncConfig.SecureContainerFolder) ? _syncConfig.SyncFolder : _syncConfig.SecureContainerFolder;
            return SearchForItemInFolder(parentFolder, revInfoForPreviousLocation, newFullPath);
        }

        /// <summary>
        /// Walks the tree depth first in enumeration order, comparing each child's OS file-system
        /// id with the stored one. The first match decides. It returns true even when the matching
        /// rename or move is already queued, so the caller still drops its own action.
        /// </summary>
        private bool SearchForItemInFolder(string parentFolder, RevInfo revInfoForPreviousLocation, string newFullPath )
        {
           
            var directory = new DirectoryInfo(parentFolder);
            // Refresh discards any cached state of the DirectoryInfo before its children are
            // listed.
            directory.Refresh();
            var directoryChildren = directory.EnumerateFileSystemInfos();
            foreach (var fsInfo in directoryChildren)
            {
                bool isFolder = fsInfo is DirectoryInfo;
                var fileSystemId = IoUtils.GetOSFileSystemId(fsInfo.FullName, isFolder);

                if (fileSystemId == revInfoForPreviousLocation.FileSystemId)
                {
                    RevInfo currentlyContainingMovedItemRevInfo;
                    // At the sync folder root there is no repository entry, so a temporary entry
                    // is built whose folder id is the parent id of MyFolder.
                    if (parentFolder == _syncConfig.SyncFolder)
                    {
                        currentlyContainingMovedItemRevInfo = new RevInfo()
                        {
                            Path = _syncConfig.GetRevInfoStylePath(parentFolder),
                            FolderId = _fileInfoRepository.MyFolder.ParentId
                        };
                    }
                    else
                    {
                        currentlyContainingMovedItemRevInfo = _fileInfoRepository.GetRevInfo(_syncConfig.GetRevInfoStylePath(parentFolder));
                    }

                    // A containing folder missing from the repository does not stop the search.
                    // The loop goes on with the next sibling.
                    if(null == currentlyContainingMovedItemRevInfo)
                    {
                        continue;
                    }

                    if (isFolder)
                    {
                        // If the parent id is unchanged, the item only changed its name, so a
                        // rename is queued. A different parent means a move, queued unless a move
                        // for the same path is already pending.
                        if (revInfoForPreviousLocation.ParentId == currentlyContainingMovedItemRevInfo.FolderId)
                        {
                            AddRenameAction(revInfoForPreviousLocation, newFullPath, true);
                        }
                        else if (!_actionQueue.Any(x => x.Action == QueueAction.MoveFolder && x.FullPath == revInfoForPreviousLocation.Path))
                        {
                            AddFolderMoveAction(revInfoForPreviousLocation, currentlyContainingMovedItemRevInfo);
                        }
                    }
                    else
                    {
                        if (revInfoForPreviousLocation.ParentId == currentlyContainingMovedItemRevInfo.FolderId)
                        {
                            AddRenameAction(revInfoForPreviousLocation, newFullPath, false);
                        }
                        else if (!_actionQueue.Any(x => x.Action == QueueAction.MoveFile && x.FullPath == revInfoForPreviousLocation.Path))
                        {
                            AddFileMoveAction(revInfoForPreviousLocation, currentlyContainingMovedItemRevInfo);
                        }
                    }
                    return true;
                }
                else if(isFolder)
                {
                    // Recursion stops at the first subtree that reports a match.
                    bool found = SearchForItemInFolder(fsInfo.FullName, revInfoForPreviousLocation, newFullPath);
                    if(found)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a Rename item directly, bypassing TryToEnqueueItem's checks and leaving WorkToDo
        /// unchanged. For example, a stored path "A\old.txt" and a new full path ending in
        /// "new.txt" give a FullPath of "A\new.txt" and an OldFullPath of "A\old.txt".
        /// </summary>
        private void AddRenameAction(RevInfo folderPreviousRevInfo, string newFullPath, bool isFolder)
        {
            string name = Path.GetFileName(newFullPath);
            string directory = Path.GetDirectoryName(folderPreviousRevInfo.Path);
            string oldName = Path.GetFileName(folderPreviousRevInfo.Path);
            string oldFullPath = Path.Combine(directory, name);
            _actionQueue.Enqueue(new ActionQueueItem(QueueAction.Rename, isFolder, name, oldFullPath, oldName, folderPreviousRevInfo.Path, DateTime.Now, md5: "md5"));
            _queuedItem.Set();
            _notifier.RegisterEnqueue();
        }

        /// <summary>
        /// The item's FullPath is the folder's stored path, which lets TryToEnqueueItem and
        /// SearchForItemInFolder detect the pending move. Both revision entries travel with the
        /// item for HandleFolderMove.
        /// </summary>
        private void AddFolderMoveAction(RevInfo folderPreviousRevInfo, RevInfo newParentFolderRevInfo)
        {
            WorkToDo = true;
            _logger.WriteLine(Severity.Debug, $"Folder '{folderPreviousRevInfo.Path}' has been moved to the new location '{newParentFolderRevInfo.Path}'");
            _actionQueue.Enqueue(new ActionQueueItem(QueueAction.MoveFolder, true, "name", folderPreviousRevInfo.Path, string.Empty, string.Empty, DateTime.Now, md5: "md5", itemToMoveRevInfo: folderPreviousRevInfo, destinationFolderRevInfo: newParentFolderRevInfo));
            _queuedItem.Set();
            _notifier.RegisterEnqueue();
        }

        /// <summary>
        /// Same as the folder version but queues MoveFile, which HandleFileMove consumes.
        /// </summary>
        private void AddFileMoveAction(RevInfo filePreviousRevInfo, RevInfo newParentFolderRevInfo)
        {
            WorkToDo = true;
            _logger.WriteLine(Severity.Debug, $"File '{filePreviousRevInfo.Path}' has been moved to the new location '{newParentFolderRevInfo.Path}'");
            _actionQueue.Enqueue(new ActionQueueItem(QueueAction.MoveFile, false, "name", filePreviousRevInfo.Path, string.Empty, string.Empty, DateTime.Now, md5: "md5", itemToMoveRevInfo: filePreviousRevInfo, destinationFolderRevInfo: newParentFolderRevInfo));
            _queuedItem.Set();
            _notifier.RegisterEnqueue();
        }

        /// <summary>
        /// Moves newPath back to fullPath with watchers disabled, so undoing the change raises no
        /// events. Any error is logged, and watchers are re-enabled in finally even if disabling
        /// them threw.
        /// </summary>
        public void RenameFolderOrFile(string newPath, string fullPath)
        {
            try
            {
                _syncEngine.DisableWatchers();

                _logger.WriteLine(Severity.Debug, $"Attempting to rename '{newPath}' to its original name '{fullPath}'");

                // GetAttributes throws for a missing path. The catch logs it and nothing is moved.
                var fileAttributes   = File.GetAttributes(newPath); // trying to get the attributes of the file
                
                // A directory is moved as a directory. Otherwise a file is moved only if it still
                // exists.
                if (fileAttributes.HasFlag(FileAttributes.Directory) && Directory.Exists(newPath))
                { 
                    Directory.Move(newPath, fullPath);
                }
                else if (File.Exists(newPath))
                {
                    File.Move(newPath, fullPath);
                }
            }
            catch (Exception exception)
            {
                _logger.LogException(exception, $"Failed to rename file or folder '{newPath}' to its original name '{fullPath}'");
            }
            finally
            {
                _syncEngine.EnableWatchers();
            }
        }

        /// <summary>
        /// Chooses the folder message when fullPath is a directory, and the file message otherwise.
        /// riStylePath is converted again before formatting and shown as the place where creation
        /// is refused.
        /// </summary>
        private void HandleLimitedUserCreate(string fullPath, string riStylePath)
        {
            string format = Gallerel.L10N.StringRepository.Resources.Common.CommonResource.DownloaderCreateFile;
            if (Directory.Exists(fullPath))
                format = Gallerel.L10N.StringRepository.Resources.Common.CommonResource.DownloaderCreateFolder;

            _syncEngine.OnDisplayMessage(string.Format(format, Path.GetFileName(fullPath), _syncConfig.GetRevInfoStylePath(riStylePath)), true);
        }

        #endregion Main Routine

        #region Conflict Handling
        /// <summary>
        /// Removing a path that is not present only logs. It never throws.
        /// </summary>
        public void RemoveConflict(ConflictQueueItem conflictQueueItem)
        {       
            if (_conflicts.Keys.Contains(conflictQueueItem.FullFilePath))
            {
                _conflicts.Remove(conflictQueueItem.FullFilePath);

                _logger.WriteLine(Severity.Debug, $"'{conflictQueueItem.FullFilePath}' removed from the conflict queue");
            }
            else
            {
                _logger.WriteLine(Severity.Debug, $"RemoveConflict - '{conflictQueueItem.FullFilePath}' not in the conflict queue");
            }
        }

        public bool AddConflict(ConflictQueueItem conflictQueueItem)
        {
            // Scans the values for the same FullFilePath, which equals the key, so a duplicate is
            // refused before Dictionary.Add could throw.
            if (_conflicts.Any(f => f.Value.FullFilePath == conflictQueueItem.FullFilePath))
            {
                _logger.WriteLine(Severity.Debug, $"'{conflictQueueItem.FullFilePath}' NOT added. Already in the conflict queue");
                return false;

            }
            _conflicts.Add(conflictQueueItem.FullFilePath, conflictQueueItem);
            _logger.WriteLine(Severity.Debug, $"'{conflictQueueItem.FullFilePath}' added to the conflict queue");
            return true;
        }

        public void ClearConflicts()
        {
            // The null-conditional guards calls made before the dictionary exists. After
            // construction it is always set.
            _conflicts?.Clear();
        }

        public bool ConflictContainsKey(string file)
        {
            return _conflicts.Keys.Contains(file);
        }

        /// <summary>
        /// Acts only for a path in the conflict dictionary. Upload pushes the local file and drops
        /// the conflict. Download pulls the server copy and drops the conflict when it lands or the
        /// file is open. Any other resolution only logs. Exceptions are logged and leave the
        /// conflict in place.
        /// </summary>
        public async Task ResolveConflict(ConflictQueueItem conflictQueueItem, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(conflictQueueItem.FullFilePath))
                {
                    _logger.WriteLine(Severity.Warning, "ResolveConflict: path == null");
                    return;
                }
                var riStylePath = _syncConfig.GetRevInfoStylePath(conflictQueueItem.FullFilePath);
                if (_conflicts.Keys.Contains(conflictQueueItem.FullFilePath))
                {
                    _logger.WriteLine(Severity.Debug, $"ResolveConflict by '{conflictQueueItem.ConflictResolution}'");

                    if (conflictQueueItem.ConflictResolution == ConflictResolution.Upload)
                    {
                        var folder = IoUtils.GetParentDirectoryPath(conflictQueueItem.FullFilePath);
                        // A parent path that cannot be derived or is unknown to the repository
                        // ends the method, and the conflict entry is kept.
                        if (folder == null)
                        {
                            _logger.WriteLine(Severity.Warning, $"ResolveConflict: folder == null for '{conflictQueueItem.FullFilePath}'");
                            return;
                        }
                        folder = _syncConfig.GetRevInfoStylePath(folder);

                        var folderRevInfo = _fileInfoRepository.GetRevInfo(folder);
                        if (folderRevInfo == null)
                        {
                            _logger.WriteLine(Severity.Warning, $"ResolveConflict: folderRevInfo == null for '{folder}'");
                            return;
                        }
                        var folderId = folderRevInfo.FolderId.ToString(CultureInfo.InvariantCulture);
                        _syncEngine.OnUploading(conflictQueueItem.FullFilePath);

                        _logger.WriteLine(Severity.Debug, "Updating file to resolve conflict " + riStylePath);

                        var name = Path.GetFileName(conflictQueueItem.FullFilePath);
                        // The hash is computed fresh from disk, since the file's state at
                        // resolution time is what gets uploaded.
                        var md5 = Cryptography.GetMd5(conflictQueueItem.FullFilePath);
                        var state = await _serverFacade.UploadFile(folderId, conflictQueueItem.FullFilePath, name, cancellationToken, md5);
                        if (state.Success)
                        {
                            var fileInfo = new FileInfo(conflictQueueItem.FullFilePath);
                            // With a local entry, it is updated in place, its temporary file
                            // deleted and a server update reported. Without one, the uploaded
                            // state is added as a new entry.
                            if (null != conflictQueueItem.LocalRevInfo)
                            {
                                conflictQueueItem.LocalRevInfo.UpdateWithUploadedFile(
                                    state.State,
                                    conflictQueueItem.FullFilePath,
                                    md5,
                                    fileInfo.Length,
                                    fileInfo.LastWriteTime);
                                _syncEngine.DeleteTemporaryFile(conflictQueueItem.LocalRevInfo);
                                _syncEngine.OnServerFileUpdated(conflictQueueItem.FullFilePath);
                            }
                            else
                            {
                                _fileInfoRepository.Add(state.State.Path, state.State);
                                _syncEngine.OnUploadCompleted(conflictQueueItem.FullFilePath);
                            }
                        }

                        // The conflict is removed after the upload attempt even when the upload
                        // did not succeed.
                        _conflicts.Remove(conflictQueueItem.FullFilePath);
                        _logger.WriteLine(Severity.Debug, $"'{conflictQueueItem.FullFilePath}' removed from the conflict queue");

                    }
                    else if (conflictQueueItem.ConflictResolution == ConflictResolution.Download)
                    {

                        // The server copy is written over the local file through the engine's
                        // downloader.
                        var downloadFileResult = await _syncEngine.Downloader.CreateLocal(conflictQueueItem.LocalRevInfo, conflictQueueItem.ServerRevInfo, true, cancellationToken, false);
                        if (downloadFileResult.IsDownloaded)
                        {
                            _logger.WriteLine(Severity.Debug, $"'{conflictQueueItem.FullFilePath}' removed from the conflict queue");

                            _conflicts.Remove(conflictQueueItem.FullFilePath);
                        }
                        else if (downloadFileResult.IsFileAlreadyOpened)
                        {
                            // A file that is open is also dropped from the dictionary, so a later
                            // sync can raise the conflict again.
                            _logger.WriteLine(Severity.Debug, $"'{conflictQueueItem.FullFilePath}' removed from the conflict queue: File is already opened. Next sync will create a new conflict if needed");
                            _conflicts.Remove(conflictQueueItem.FullFilePath);
                        }
                        else
                        {
                            // Any other download failure keeps the entry, so enqueues for the path
                            // stay blocked until it is resolved or removed.
                            _logger.WriteLine(Severity.Debug, $"Unable to remove '{conflictQueueItem.FullFilePath}' from the conflict queue. Download faild");
                        }
                    }
                    else
                    {
                        _logger.WriteLine(Severity.Debug, "Conflict Resolution is: " + conflictQueueItem.ConflictResolution);
                    }
                }
                else
                {
                    _logger.WriteLine(Severity.Warning, $" _conflicts doesn't contain '{conflictQueueItem.FullFilePath}'");
                }
            }
            catch (Exception exception)
            {
                // An exception at any step is logged here and not rethrown, and any conflict entry
                // not yet removed stays in place.
                _logger.LogException(exception, "ResolveConflict:");
            }
        }

        #endregion Conflict Handling
    }
}
