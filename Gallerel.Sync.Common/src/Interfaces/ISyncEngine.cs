namespace Gallerel.Sync.Common.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Runs the sync between local and server folders and raises an event for each step.
    /// </summary>
    public interface ISyncEngine
    {
        event Action<string, string, char[]> RenamedFolderOnServerWithInvalidCharacters;

        event Action<string, string, char> RenamedFolderOnServerWithInvalidTrailingCharacter;

        event Action<string> Uploading;

        event Action<string> DownloadingNewFile;

        event Action<string> DownloadingUpdate;

        event Action<string, string, string> RenamingServerFolder;

        event Action<string, string, string> RenamingServerFile;

        event Action<string, string> RenamingClientFolder;

        event Action<string, string> RenamingClientFile;

        event Action<string> FilesAdddedToSend;

        event Action<string> DeleteOnServerCompleted;

        event Action<string> DeleteOnClientCompleted;

        event Action<string> LocalFileUpdated;

        event Action<string> ServerFileUpdated;

        event Action<string> ServerFileUploaded;

        event Action<string> DownloadCompleted;

        event Action<string> DownloadFailed;

        event Action<string> DownloadCanceled;

        // old revinfo path - old name on server, new revinfo path - new name on server
        event Action<string, string, string> RenameCompleted;

        event Action<int> Progress;

        event Action<string> DeletingOnServer;

        event Action<string> DeletingOnClient;

        event Action<ConflictQueueItem> Conflict;

        event Action<string> NotSyncable;

        event Action PreparingToSync;

        event Action<string, string> MovingFile;

        event Action<string, string> MovingFolder;

        event Action<string, string> MoveFileCompleted;

        event Action<string, string, string> MoveFolderCompleted;

        /// <summary>
        /// Carries the source path, destination path and the error.
        /// </summary>
        event Action<string, string, Exception> MoveFailed;

        event Action<string> RenameFailed;

        event Action SyncStarted;

        event Action SyncCompleted;

        event Action RefreshTree;

        event Action<StopSyncReason> SyncStopped;

        event Action<RenameFailed> RenameOnServerFailed;

        event Action<string, string> InvalidCharacters;

        /// <summary>
        /// Full local path of folder or file, number of chars allowed, isFolder.
        /// </summary>
        event Action<string, string, bool> NumberOfCharsAllowed;

        event Action<string> NewVersionExtracted;

        event Action DownloadNewVersion;

        event Action<Exception> UnknownClientException;

        /// <summary>
        /// Message, displayOKButton, isClientMessage.
        /// </summary>
        event Action<string, bool, bool> DisplayMessage;

        event Action<string> DisplayNotification;

        /// <summary>
        /// Subscribers answer whether to install the new version.
        /// </summary>
        event Func<Task<bool>> AskToInstallNewVersion;

        event Action NoNewVersionAvailable;

        event Action<string> CheckForNewVersionMessage;

        event Action<RevInfo> FileTemporarilyUnavailableOnServer;

        event Action<string> NotEnoughFreeSpace;

        event Action LowAmountOfSpace;

        event Action<string, string> ProcessHoldsFile;

        /// <summary>
        /// Raised with the number of items just queued.
        /// </summary>
        event Action<uint> ItemsEnqueuedForSync;

        event Action MessageQueueClearRequested;

        event Action<DeleteFailed> DeleteOnServerFailed;

        event Action CantCheckForUpdateMessage;

        /// <summary>
        /// Disables events on FSQ.
        /// </summary>
        void DisableWatchers(bool isDisposeNeeded = true);

        /// <summary>
        /// Enables events on FSQ.
        /// </summary>
        void EnableWatchers();

        void ClearFsqQueue();

        void ResetPollInterval();

        /// <summary>
        /// Synchronizes local and server folders.
        /// </summary>
        Task SyncNow();

        void CreateAndStartSyncFolderWatcher();

        Task StartSync();

        /// <summary>
        /// Starts the action queue, runs a full sync and starts the server polling.
        /// </summary>
        Task Start();

        Task Stop(StopSyncReason reason);

        /// <summary>
        /// Clears the <see cref="_notSyncablePaths"/> collection.
        /// </summary>
        void ClearNotSyncable();

        /// <summary>
        /// Clears the <see cref="_lockedFilesPaths"/> collection.
        /// </summary>
        void ClearLockedFiles();

        /// <summary>
        /// Clears the <see cref="_failedUploadFilesPaths"/> collection.
        /// </summary>
        void ClearConflicts();

        /// <summary>
        /// Renames the folder without watchers file system watchers.
        /// </summary>
        /// <remarks>
        /// Removes subscription to the FolderRenamed event of FileSystemQuery, renames folder then subscribes to the FolderRenamed event again.
        /// </remarks>
        /// <param name="sourcePath">Old path to folder.</param>
        /// <param name="destinationPath">New path to folder.</param>
        /// <param name="isSuppressErrors">Don't write in log about error</param>
        /// <returns>True if renaming passed successfully, otherwise - False.</returns>
        bool RenameFolderWithoutWatchers(string sourcePath, string destinationPath, bool isSuppressErrors);

        bool RenameFolderWithoutWatchers(string sourcePath, string destinationPath);

        bool AutoSyncSyncedIcon(string fullPath);

        bool InProcessIcon(string fullPath);

        bool NotSyncedIcon(string fullPath);

        bool NonAutoSyncSyncedIcon(string fullPath);

        void AdddFilesToSend(string fullPath);

        /// <summary>
        /// It checks a version on the server and extracts a file.
        /// </summary>
        /// <remarks>
        /// It could return only version like "V4 30" but response is like 
        /// "<tt>{"build" : 1, "supportedClientVersion" : "3.2.1 build 4", "componentList" : [ { "id" : "core", "subId" : "all", "URL" : "...version=3.2.1 build 4", "multipart" : false } ]}</tt>"
        /// but we take substring between "version=" and quote mark from the response to  
        /// </remarks>
        void CheckForUpdate(bool calledByUser);

        Task ResolveConflict(ConflictQueueItem conflictQueueItem, CancellationToken cancellationToken);

        void DeleteTemporaryFolder(string oldSyncLocation);

        void HandleMissingCache(string fullFilePath, RevInfo serverRevInfo);

        bool WorkToDo { get; }

        bool NotSyncableFilesContains(ReasonNotToSync reasonNotToSync, string path);

        bool NotSyncableFilesContains(string path);

        void NotSyncableFilesRemove(string path);

        /// <summary>
        /// Same contract as RevInfoHelper.CreateRevInfoCache, over a fresh server listing.
        /// </summary>
        Task<Dictionary<string, RevInfo>> GetTopFoldersRevInfos(bool fullPoll, bool allSubfoldersAndFiles, CancellationToken cancellationToken);

        /// <summary>
        /// Removes file by the specified path from the file system 
        /// and removes time content at moment when it's modified last time.
        /// </summary>
        void DeleteFileWithoutWatchers(string path);

        // Used by SyncIt.
        event Action<string> SyncFailureDetected;

        event Action<string> NotifySyncResult;

        event Action<string> SyncFailed;

        /// <summary>
        /// The version of the update extracted last.
        /// </summary>
        string NewClientVersion { get; }

        /// <summary>
        /// Loads the file records (cache) of the current sync folder, again when reload is set.
        /// </summary>
        void LoadRevInfoStore(bool reload);

        /// <summary>
        /// Polls the server now: a sync now, or else a listing of the top folders.
        /// </summary>
        Task ExecuteRevInfoPolling(bool syncNow, bool fullPoll);
    }
}
