/*
 * Holds the sync engine's notification surface: each private delegate field stores the handlers
 * for one kind of engine event, and the public events below add and remove subscribers on those
 * fields through explicit accessors. The internal and public On… methods are what the engine calls
 * to raise them, each invoking its field with the null-conditional operator, so raising with no
 * subscribers does nothing. OnSyncCompleted also touches shared engine state: it clears Syncing
 * and then either completes the pending stop task, when cancellation has been requested, or raises
 * SyncCompleted.
 */
namespace Gallerel.Sync.Engine
{
  using Gallerel.Sync.Common;
  using Gallerel.Sync.Common.Interfaces;
  using Gallerel.SystemManagement;
  using Gallerel.Utilities;
  using System;
  using System.Collections.Concurrent;
  using System.IO;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using System.Threading.Tasks;

  public partial class SyncEngine : ActionQueueBase, ISyncEngine
  {
    /// <summary>
    /// Each delegate field stays null until a handler is added, and returns to null once its last
    /// handler is removed, which is why every raise goes through ?.Invoke.
    /// </summary>
    private Action<string, string, char[]> _renamedFolderOnServerWithInvalidCharacters;
    private Action<string, string, char> _renamedFolderOnServerWithInvalidTrailingCharacter;
    private Action<RenameFailed> _renameOnServerFailed;
    private Action<DeleteFailed> _deleteOnServerFailed;
    /// <summary>
    /// Each name in this declaration is a separate Action&lt;string&gt; field with its own
    /// invocation list, so subscribing to one event never affects another that shares the
    /// signature.
    /// </summary>
    private Action<string> _uploading, _downloadingNewFile, _downloadingUpdate, _filesAdddedToSend, _deleteOnServerCompleted, _deleteOnClientCompleted, _downloadCompleted, _downloadFailed, _downloadCanceled, _serverFileUpdated, _serverFileUploaded, _localFileUpdated, _deletingOnServer, _deletingOnClient, _notSyncable, _renameFailed, _newVersionExtracted, _displayNotification, _checkForNewVersionMessage, _notEnoughFreeSpace;
    private Action<string, string, string> _renamingServerFolder, _renamingServerFile, _renameCompleted, _moveFolderCompleted;
    private Action<string, string> _renamingClientFolder, _renamingClientFile, _movingFile, _movingFolder, _moveFileCompleted, _invalidCharacters, _processHoldsFile;
    private Action<int> _progress;
    private Action<ConflictQueueItem> _conflict;
    private Action<string, string, Exception> _moveFailed;
    private Action _refreshTree, _syncStarted, _preparingToSync, _syncCompleted, _downloadNewVersion, _noNewVersionAvailable, _lowAmountOfSpace, _messageQueueClearRequested, _cantCheckForUpdateMessage;
    private Action<StopSyncReason> _syncStopped;
    private Action<Exception> _unknownClientException;
    private Action<string, string, bool> _numberOfCharsAllowed;
    private Action<string, bool, bool> _displayMessage;
    /// <summary>
    /// Unlike the other fields this one returns a value. Invoking a multicast Func yields only the
    /// result of the last handler in its invocation list, so with several subscribers only one
    /// answer would be seen.
    /// </summary>
    private Func<Task<bool>> _askToInstallNewVersion;
    private Action<RevInfo> _fileTemporarilyUnavailableOnServer;
    /// <summary>
    /// The count is an unsigned int, so a negative number of queued items cannot be reported
    /// through this event.
    /// </summary>
    private Action<uint> _itemsEnqueuedForSync;

    /// <summary>
    /// The add accessor combines the new handler onto the field with Delegate.Combine semantics.
    /// The remove accessor takes out the last matching occurrence and leaves the field unchanged if
    /// the handler was never added. Every event in this part follows the same pattern against its
    /// own field.
    /// </summary>
    public event Action<string> LocalFileUpdated
    {
      add { _localFileUpdated += value; }
      remove { _localFileUpdated -= value; }
    }

    public event Action<string, string, string> RenameCompleted
    {
      add { _renameCompleted += value; }
      remove { _renameCompleted -= value; }
    }

    public event Action<int> Progress
    {
      add { _progress += value; }
      remove { _progress -= value; }
    }

    public event Action<string> DeletingOnServer
    {
      add { _deletingOnServer += value; }
      remove { _deletingOnServer -= value; }
    }

    public event Action<string> DeletingOnClient
    {
      add { _deletingOnClient += value; }
      remove { _deletingOnClient -= value; }
    }

    public event Action<ConflictQueueItem> Conflict
    {
      add { _conflict += value; }
      remove { _conflict -= value; }
    }

    public event Action<string> NotSyncable
    {
      add { _notSyncable += value; }
      remove { _notSyncable -= value; }
    }

    public event Action<string, string> MovingFile
    {
      add { _movingFile += value; }
      remove { _movingFile -= value; }
    }

    public event Action<string, string> MovingFolder
    {
      add { _movingFolder += value; }
      remove { _movingFolder -= value; }
    }

    public event Action<string, string> MoveFileCompleted
    {
      add { _moveFileCompleted += value; }
      remove { _moveFileCompleted -= value; }
    }

    public event Action<string, string, string> MoveFolderCompleted
    {
      add { _moveFolderCompleted += value; }
      remove { _moveFolderCompleted -= value; }
    }

    public event Action<string, string, Exception> MoveFailed
    {
      add { _moveFailed += value; }
      remove { _moveFailed -= value; }
    }

    public event Action<string> RenameFailed
    {
      add { _renameFailed += value; }
      remove { _renameFailed -= value; }
    }

    public event Action RefreshTree
    {
      add { _refreshTree += value; }
      remove { _refreshTree -= value; }
    }

    public event Action SyncStarted
    {
      add { _syncStarted += value; }
      remove { _syncStarted -= value; }
    }

    public event Action PreparingToSync
    {
      add { _preparingToSync += value; }
      remove { _preparingToSync -= value; }
    }

    public event Action SyncCompleted
    {
      add { _syncCompleted += value; }
      remove { _syncCompleted -= value; }
    }

    public event Action<StopSyncReason> SyncStopped
    {
      add { _syncStopped += value; }
      remove { _syncStopped -= value; }
    }

    public event Action<Exception> UnknownClientException
    {
      add { _unknownClientException += value; }
      remove { _unknownClientException -= value; }
    }

    public event Action<string, string> InvalidCharacters
    {
      add { _invalidCharacters += value; }
      remove { _invalidCharacters -= value; }
    }

    public event Action<string, string, bool> NumberOfCharsAllowed
    {
      add { _numberOfCharsAllowed += value; }
      remove { _numberOfCharsAllowed -= value; }
    }

    public event Action<string> NewVersionExtracted
    {
      add { _newVersionExtracted += value; }
      remove { _newVersionExtracted -= value; }
    }

    public event Action DownloadNewVersion
    {
      add { _downloadNewVersion += value; }
      remove { _downloadNewVersion -= value; }
    }

    public event Action<string, bool, bool> DisplayMessage
    {
      add { _displayMessage += value; }
      remove { _displayMessage -= value; }
    }

    public event Action<string> DisplayNotification
    {
      add { _displayNotification += value; }
      remove { _displayNotification -= value; }
    }

    /// <summary>
    /// Exposes a delegate that returns Task&lt;bool&gt;, so a subscriber can answer asynchronously.
    /// The add and remove accessors work the same way as those of the Action-based events.
    /// </summary>
    public event Func<Task<bool>> AskToInstallNewVersion
    {
      add { _askToInstallNewVersion += value; }
      remove { _askToInstallNewVersion -= value; }
    }

    public event Action NoNewVersionAvailable
    {
      add { _noNewVersionAvailable += value; }
      remove { _noNewVersionAvailable -= value; }
    }

    public event Action<string> CheckForNewVersionMessage
    {
      add { _checkForNewVersionMessage += value; }
      remove { _checkForNewVersionMessage -= value; }
    }

    public event Action<RevInfo> FileTemporarilyUnavailableOnServer
    {
      add { _fileTemporarilyUnavailableOnServer += value; }
      remove { _fileTemporarilyUnavailableOnServer -= value; }
    }

    public event Action<string> NotEnoughFreeSpace
    {
      add { _notEnoughFreeSpace += value; }
      remove { _notEnoughFreeSpace -= value; }
    }

    public event Action LowAmountOfSpace
    {
      add { _lowAmountOfSpace += value; }
      remove { _lowAmountOfSpace -= value; }
    }

    public event Action<string, string> ProcessHoldsFile
    {
      add { _processHoldsFile += value; }
      remove { _processHoldsFile -= value; }
    }

    public event Action<uint> ItemsEnqueuedForSync
    {
      add { _itemsEnqueuedForSync += value; }
      remove { _itemsEnqueuedForSync -= value; }
    }

    public event Action MessageQueueClearRequested
    {
      add { _messageQueueClearRequested += value; }
      remove { _messageQueueClearRequested -= value; }
    }

    public event Action CantCheckForUpdateMessage
    {
      add { _cantCheckForUpdateMessage += value; }
      remove { _cantCheckForUpdateMessage -= value; }
    }

    /// <summary>
    /// This is the one public raise helper here, so code outside the assembly can push a message
    /// through the same DisplayMessage handlers. By default the message is added to the activity
    /// window (true) and is not limited to once per session (false). Both flags are passed to
    /// subscribers unchanged.
    /// </summary>
    public void OnDisplayMessage(string message, bool addToActivityWindow = true, bool oncePerSession = false)
    {
      _displayMessage?.Invoke(message, addToActivityWindow, oncePerSession);
    }

    /// <summary>
    /// Raises exactly one of two outcomes, never both. If cancellation was requested, SyncCompleted
    /// is not raised and only the stop task is completed.
    /// </summary>
    internal void OnSyncCompleted()
    {
      // The flag is cleared first, so whatever resumes after the stop task completes, or any
      // SyncCompleted handler, already sees the engine as not syncing.
      Syncing = false;
      
      if (CancellationTokenSource.IsCancellationRequested)
      {
        // TrySetResult does not throw if the task source has already been completed, so a second
        // completion after a cancelled sync does nothing.
        _stopSyncTaskSource.TrySetResult(true);
      }
      else
      {
        _syncCompleted?.Invoke();
      }
    }

    /// <summary>
    /// Receives the old path, the new path and the folder id, and passes them to the handlers in
    /// that order. The file variant below has the same shape but carries a file id.
    /// </summary>
    internal void OnRenamingFolderOnServer(string riPath, string newPath, string folderId)
    {
      _renamingServerFolder?.Invoke(riPath, newPath, folderId);
    }

    internal void OnRenamingFileOnServer(string riPath, string newPath, string fileId)
    {
      _renamingServerFile?.Invoke(riPath, newPath, fileId);
    }

    internal void OnRenamingClientFile(string oldPath, string newPath)
    {
      _renamingClientFile?.Invoke(oldPath, newPath);
    }

    internal void OnRenameCompleted(string riPath, string newPath, string folderId)
    {
      _renameCompleted?.Invoke(riPath, newPath, folderId);
    }

    internal void OnDeleteOnServerFailed(DeleteFailed deleteFailed)
    {
      _deleteOnServerFailed?.Invoke(deleteFailed);
    }

    /// <summary>
    /// The two overloads raise the same delegate. This one forwards a RenameFailed that the caller
    /// has already built.
    /// </summary>
    internal void OnRenameOnServerFailed(RenameFailed renameFailed)
    {
      _renameOnServerFailed?.Invoke(renameFailed);
    }

    /// <summary>
    /// Use this overload when only the old path and the id are known. It builds a RenameFailed with
    /// just FileId and Path set, and leaves every other member at its default.
    /// </summary>
    internal void OnRenameOnServerFailed(string oldRiPath, string id)
    {
      RenameFailed renameFailed = new RenameFailed()
      {
        FileId = id,
        Path = oldRiPath
      };

      // Subscribers cannot tell which overload produced the object, because both reach the same
      // handlers.
      _renameOnServerFailed?.Invoke(renameFailed);
    }
    /// <summary>
    /// Reports the path before the delete is carried out on the server. Completion is reported
    /// separately through its own field.
    /// </summary>
    internal void OnDeletingOnServer(string path)
    {
      _deletingOnServer?.Invoke(path);
    }
  }
}
