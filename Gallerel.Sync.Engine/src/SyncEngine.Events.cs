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
    private Action<string, string, char[]> cd;
    private Action<string, string, char> ce;
    private Action<RenameFailed> cf;
    private Action<DeleteFailed> cg;
    private Action<string> ch, ci, cj, co, cp, cq, cr, cs, ct, cu, cv, cw, cz, da, dc, di, ds, dv, dy, ea;
    private Action<string, string, string> ck, cl, cx, dg;
    private Action<string, string> cm, cn, dd, de, df, dq, ec;
    private Action<int> cy;
    private Action<ConflictQueueItem> db;
    private Action<string, string, Exception> dh;
    private Action dj, dk, dl, dm, dt, dx, eb, ee, ef;
    private Action<StopSyncReason> dn;
    private Action<Exception> dp;
    private Action<string, string, bool> dr;
    private Action<string, bool, bool> du;
    private Func<Task<bool>> dw;
    private Action<RevInfo> dz;
    private Action<uint> ed;

    /// <summary>
    /// Each public event adds and removes handlers on its own private delegate field, and the
    /// internal On... methods raise those fields directly.
    /// </summary>
    public event Action<string> LocalFileUpdated
    {
      add { cw += value; }
      remove { cw -= value; }
    }

    public event Action<string, string, string> RenameCompleted
    {
      add { cx += value; }
      remove { cx -= value; }
    }

    public event Action<int> Progress
    {
      add { cy += value; }
      remove { cy -= value; }
    }

    public event Action<string> DeletingOnServer
    {
      add { cz += value; }
      remove { cz -= value; }
    }

    public event Action<string> DeletingOnClient
    {
      add { da += value; }
      remove { da -= value; }
    }

    public event Action<ConflictQueueItem> Conflict
    {
      add { db += value; }
      remove { db -= value; }
    }

    public event Action<string> NotSyncable
    {
      add { dc += value; }
      remove { dc -= value; }
    }

    public event Action<string, string> MovingFile
    {
      add { dd += value; }
      remove { dd -= value; }
    }

    public event Action<string, string> MovingFolder
    {
      add { de += value; }
      remove { de -= value; }
    }

    public event Action<string, string> MoveFileCompleted
    {
      add { df += value; }
      remove { df -= value; }
    }

    public event Action<string, string, string> MoveFolderCompleted
    {
      add { dg += value; }
      remove { dg -= value; }
    }

    public event Action<string, string, Exception> MoveFailed
    {
      add { dh += value; }
      remove { dh -= value; }
    }

    public event Action<string> RenameFailed
    {
      add { di += value; }
      remove { di -= value; }
    }

    public event Action RefreshTree
    {
      add { dj += value; }
      remove { dj -= value; }
    }

    public event Action SyncStarted
    {
      add { dk += value; }
      remove { dk -= value; }
    }

    public event Action PreparingToSync
    {
      add { dl += value; }
      remove { dl -= value; }
    }

    public event Action SyncCompleted
    {
      add { dm += value; }
      remove { dm -= value; }
    }

    /// <summary>
    /// The reason is passed along so subscribers can tell why the sync stopped.
    /// </summary>
    public event Action<StopSyncReason> SyncStopped
    {
      add { dn += value; }
      remove { dn -= value; }
    }

    public event Action<Exception> UnknownClientException
    {
      add { dp += value; }
      remove { dp -= value; }
    }

    public event Action<string, string> InvalidCharacters
    {
      add { dq += value; }
      remove { dq -= value; }
    }

    public event Action<string, string, bool> NumberOfCharsAllowed
    {
      add { dr += value; }
      remove { dr -= value; }
    }

    public event Action<string> NewVersionExtracted
    {
      add { ds += value; }
      remove { ds -= value; }
    }

    public event Action DownloadNewVersion
    {
      add { dt += value; }
      remove { dt -= value; }
    }

    public event Action<string, bool, bool> DisplayMessage
    {
      add { du += value; }
      remove { du -= value; }
    }

    public event Action<string> DisplayNotification
    {
      add { dv += value; }
      remove { dv -= value; }
    }

    /// <summary>
    /// Handlers return a task of bool. With several subscribers, invoking the delegate yields only
    /// the last handler's task.
    /// </summary>
    public event Func<Task<bool>> AskToInstallNewVersion
    {
      add { dw += value; }
      remove { dw -= value; }
    }

    public event Action NoNewVersionAvailable
    {
      add { dx += value; }
      remove { dx -= value; }
    }

    public event Action<string> CheckForNewVersionMessage
    {
      add { dy += value; }
      remove { dy -= value; }
    }

    public event Action<RevInfo> FileTemporarilyUnavailableOnServer
    {
      add { dz += value; }
      remove { dz -= value; }
    }

    public event Action<string> NotEnoughFreeSpace
    {
      add { ea += value; }
      remove { ea -= value; }
    }

    public event Action LowAmountOfSpace
    {
      add { eb += value; }
      remove { eb -= value; }
    }

    public event Action<string, string> ProcessHoldsFile
    {
      add { ec += value; }
      remove { ec -= value; }
    }

    /// <summary>
    /// The count is a uint, so it can never be negative.
    /// </summary>
    public event Action<uint> ItemsEnqueuedForSync
    {
      add { ed += value; }
      remove { ed -= value; }
    }

    public event Action MessageQueueClearRequested
    {
      add { ee += value; }
      remove { ee -= value; }
    }

    public event Action CantCheckForUpdateMessage
    {
      add { ef += value; }
      remove { ef -= value; }
    }

    /// <summary>
    /// Forwards the message and both flags unchanged. oncePerSession is false unless the caller
    /// sets it.
    /// </summary>
    public void OnDisplayMessage(string message, bool addToActivityWindow = true, bool oncePerSession = false)
    {
      du?.Invoke(message, addToActivityWindow, oncePerSession);
    }

    internal void OnSyncCompleted()
    {
      // Cleared before either outcome is signalled, so a handler or a waiter on the stop task
      // already sees the engine as idle.
      Syncing = false;
      
      // A finished pass is reported in exactly one way: as the end of a requested stop, or as a
      // normal completion, never both.
      if (CancellationTokenSource.IsCancellationRequested)
      {
        // TrySetResult does not throw if the stop task has already been completed, so reaching
        // this path more than once is harmless.
        _stopSyncTaskSource.TrySetResult(true);
      }
      else
      {
        // Only reached when no cancellation was requested, so SyncCompleted subscribers are not
        // told about a pass that was stopped.
        dm?.Invoke();
      }
    }

    internal void OnRenamingFolderOnServer(string riPath, string newPath, string folderId)
    {
      ck?.Invoke(riPath, newPath, folderId);
    }

    internal void OnRenamingFileOnServer(string riPath, string newPath, string fileId)
    {
      cl?.Invoke(riPath, newPath, fileId);
    }

    internal void OnRenamingClientFile(string oldPath, string newPath)
    {
      cn?.Invoke(oldPath, newPath);
    }

    internal void OnRenameCompleted(string riPath, string newPath, string folderId)
    {
      cx?.Invoke(riPath, newPath, folderId);
    }

    /// <summary>
    /// Passes the failure object through as given, without reading or changing it.
    /// </summary>
    internal void OnDeleteOnServerFailed(DeleteFailed deleteFailed)
    {
      cg?.Invoke(deleteFailed);
    }

    internal void OnRenameOnServerFailed(RenameFailed renameFailed)
    {
      cf?.Invoke(renameFailed);
    }

    /// <summary>
    /// Convenience overload that wraps the old path and id in a RenameFailed and raises the same
    /// notification as the overload that takes a RenameFailed.
    /// </summary>
    internal void OnRenameOnServerFailed(string oldRiPath, string id)
    {
      RenameFailed renameFailed = new RenameFailed()
      {
        FileId = id,
        Path = oldRiPath
      };

      cf?.Invoke(renameFailed);
    }
    internal void OnDeletingOnServer(string path)
    {
      cz?.Invoke(path);
    }
  }
}
