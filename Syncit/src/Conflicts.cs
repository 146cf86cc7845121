/*
 * Runs sync conflicts through a single worker loop that asks the user how to resolve each one.
 * QueueItem drops any item whose server path is already queued, enqueues the rest under the
 * queue's SyncRoot and signals an AutoResetEvent. ConflictActionHandler is started by
 * StartConflictsQueue and wakes on that signal or every second. It empties the queue, shows a
 * ConflictDialog on the UI dispatcher unless an apply-to-all choice is active, and passes each
 * item to the sync engine. StartConflictsQueue must run first, because QueueItem and Clear write
 * to the logger it stores. Declining the dialog stops the engine and empties both conflict lists.
 */
namespace Syncit
{
    #region References

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;

    using Gallerel.Sync.Common;
    using Gallerel.Sync.Common.Interfaces;
    using Gallerel.Utilities;

    using Syncit.MessagesQueuing;

    using L10N = Gallerel.L10N.StringRepository.Resources.Common;

    #endregion

    public class Conflicts : ActionQueueBase
    {
        /// <summary>
        /// Guards only the lazy creation in Instance; access to the queue uses the queue's own
        /// SyncRoot instead.
        /// </summary>
        private static readonly object Padlock = new object();

        /// <summary>
        /// Volatile, so the unlocked null check in Instance sees an instance that another thread
        /// has fully published.
        /// </summary>
        private static volatile Conflicts _singleton;
        private readonly Queue<ConflictQueueItem> _conflictsQueue;
        /// <summary>
        /// QueueItem and Clear signal this event; as an AutoResetEvent, each Set releases one wait
        /// in the handler and then resets.
        /// </summary>
        private readonly AutoResetEvent _queuedItem;

        private ISyncEngine _syncEngine;
        private ILogger _logger;
        /// <summary>
        /// Holds the last dialog shown, so the handler's shutdown and CloseForms can close it.
        /// </summary>
        private ConflictDialog _conflictDialog;

        /// <summary>
        /// Later items reuse this resolution while _isApplyToAllSelected is true; the flag is reset
        /// when the queue becomes empty or a handler step throws.
        /// </summary>
        private ConflictResolution _currentConflictState;
        private bool _isApplyToAllSelected;

        #region Constructors and Destructors

        public Conflicts()
        {
            this._conflictsQueue = new Queue<ConflictQueueItem>();
            this._queuedItem = new AutoResetEvent(false);

            this._isApplyToAllSelected = false;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Double-checked locking: the second null test inside the lock stops two threads that both
        /// saw null from each creating an instance.
        /// </summary>
        public static Conflicts Instance
        {
            get
            {
                if (_singleton == null)
                {
                    lock (Padlock)
                    {
                        if (_singleton == null)
                        {
                            _singleton = new Conflicts();
                        }
                    }
                }

                return _singleton;
            }
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Each call replaces the base class's CancellationTokenSource and hands the handler loop
        /// to Start; the loop polls StopRequested and only passes the token on to ResolveConflicts.
        /// </summary>
        public async Task StartConflictsQueue(ISyncEngine syncEngine, ILogger logger)
        {
            this._syncEngine = syncEngine;
            this._logger = logger;

            CancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = CancellationTokenSource.Token;

            await Start(async (t) => await this.ConflictActionHandler(cancellationToken), cancellationToken);
        }
        public void QueueItem(ConflictQueueItem conflictQueueItem)
        {
            lock (((ICollection)_conflictsQueue).SyncRoot)
            {
                // Duplicates are matched by ServerRevInfo.Path: a second conflict for the same
                // server file is logged and dropped while the first is still waiting.
                foreach (var t in _conflictsQueue)
                {
                    if (t.ServerRevInfo.Path == conflictQueueItem.ServerRevInfo.Path)
                    {
                        _logger.WriteLine(Severity.Info, string.Format("QueueItem: '{0}' is NOT added  to  the conflict queue. Already in the queue", conflictQueueItem.ServerRevInfo.Path));
                        return;
                    }
                }
            }

            lock (((ICollection)_conflictsQueue).SyncRoot)
            {
                this._conflictsQueue.Enqueue(conflictQueueItem);
                this._logger.WriteLine(Severity.Info, string.Format("QueueItem: Added '{0}' to ConflictsQueue", conflictQueueItem.FullFilePath));
            }

            // Wakes the handler now instead of after its one-second timeout.
            this._queuedItem.Set();
        }
        public async Task ConflictActionHandler(CancellationToken cancellationToken)
        {
            do
            {
                // The one-second timeout lets the loop notice StopRequested even when nothing is
                // queued.
                this._queuedItem.WaitOne(1000);

                if (StopRequested)
                {
                    break;
                }

                while (_conflictsQueue.Count > 0 && !StopRequested)
                {
                    ConflictQueueItem conflictQueueItem;
                    bool lockTaken = false;

                    try
                    {
                        Monitor.Enter(((ICollection)this._conflictsQueue).SyncRoot, ref lockTaken);
                        // Count is read again under the lock because Clear may have emptied the
                        // queue after the unlocked check; break then leaves the drain loop.
                        if (this._conflictsQueue.Count == 0)
                        {
                            break;
                        }

                        conflictQueueItem = this._conflictsQueue.Dequeue();
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(((ICollection)this._conflictsQueue).SyncRoot);
                        }
                    }

                    var message = string.Empty;

                    try
                    {
                        // Files the engine lists as not syncable are dropped without a dialog or a
                        // resolution.
                        if (this._syncEngine.NotSyncableFilesContains(conflictQueueItem.FullFilePath))
                        {
                            continue; // ignore this conflict item
                        }

                        var path = ComponentsFactory.Configuration.GetRevInfoStylePath(conflictQueueItem.FullFilePath);
                        var localRevInfo = ComponentsFactory.FileInfoRepository.GetRevInfo(path);

                        // A local revision whose role cannot update only triggers a warning
                        // message on the UI thread, and no resolution is applied; a null revision
                        // info falls through to the dialog path.
                        if (localRevInfo != null && localRevInfo.UserRole.CanUpdate == false)
                        {
                            message = string.Format(L10N.CommonResource.ConflictWarnForDownloader, path);
                            _logger.WriteLine(Severity.Warning, message);

                            Application.Current.Dispatcher.Invoke(() => { MessagesQueue.Instance.ShowAlways(message); });
                            continue;
                        }

                        if (this._isApplyToAllSelected)
                        {
                            this._logger.WriteLine(Severity.Info, "ApplyToAllSelected - Do not show Conflict Dialog");
                            conflictQueueItem.ConflictResolution = this._currentConflictState;
                        }
                        else
                        {
                            bool dialogAccepted = false;
                            // Placeholder value: it is read only when the dialog was accepted, and
                            // by then it holds the dialog's choice.
                            ConflictResolution resolution = ConflictResolution.CopyAsWellAsConflict;
                            bool isApplyToAll = false;

                            // Dispatcher.Invoke blocks this worker until the modal dialog closes,
                            // so the locals set inside the lambda are ready by the next line.
                            Application.Current.Dispatcher.Invoke(
                             () =>
                             {
                                 this._conflictDialog = new ConflictDialog(conflictQueueItem) { ShowApplyToAll = true };
                                 dialogAccepted = this._conflictDialog.ShowDialog().GetValueOrDefault();

                                 if (dialogAccepted)
                                 {
                                     resolution = this._conflictDialog.ConflictResolution;
                                     isApplyToAll = this._conflictDialog.IsApplyToAll;
                                 }
                             });

                            if (dialogAccepted)
                            {
                                conflictQueueItem.ConflictResolution = resolution;
                                this._isApplyToAllSelected = isApplyToAll;

                                if (this._isApplyToAllSelected)
                                {
                                    this._currentConflictState = resolution;
                                }
                            }
                            else
                            {
                                // A dialog that is closed without acceptance maps to SyncError,
                                // which ResolveConflicts turns into stopping the whole sync.
                                conflictQueueItem.ConflictResolution = ConflictResolution.SyncError;
                            }
                        }

                        await this.ResolveConflicts(conflictQueueItem, cancellationToken);
                    }
                    catch (Exception excep)
                    {
                        ComponentsFactory.Logger.LogException(excep, "");
                        // A failure ends any apply-to-all choice, so the next item asks the user
                        // again.
                        this._isApplyToAllSelected = false;
                    }
                }

                // Apply-to-all lasts only until the queue is empty; items queued after that point
                // show the dialog again.
                this._isApplyToAllSelected = false;
            }
            while (!StopRequested);

            // Closes the last dialog on the UI thread once the loop has stopped.
            if (_conflictDialog != null)
            {
                Application.Current.Dispatcher.Invoke(() => { this._conflictDialog.Close(); });
            }
        }
        private async Task ResolveConflicts(ConflictQueueItem conflictQueueItem, CancellationToken cancellationToken)
        {
            // Only the two copy resolutions reach the engine; any other value except SyncError
            // gets no action here.
            if (conflictQueueItem.ConflictResolution == ConflictResolution.CopyAsWellAsConflict || conflictQueueItem.ConflictResolution == ConflictResolution.CreateConflictCopy)
            {
                await _syncEngine.ResolveConflict(conflictQueueItem, cancellationToken);
            }
            else if (conflictQueueItem.ConflictResolution == ConflictResolution.SyncError)
            {
                // Stops the engine as a user stop, then empties the engine's conflicts and this
                // queue, so no further dialog appears for the stopped sync.
                await _syncEngine.Stop(StopSyncReason.UserStopped);
                _syncEngine.ClearConflicts();
                Clear();
            }
        }
        public void Clear()
        {
            _logger.WriteLine(Severity.Debug, "Conflicts Clear");

            bool lockTaken = false;
            try
            {
                // Waits at most five seconds for the queue lock before clearing.
                Monitor.TryEnter(((ICollection)_conflictsQueue).SyncRoot, TimeSpan.FromSeconds(5), ref lockTaken);
                _conflictsQueue.Clear();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(((ICollection)_conflictsQueue).SyncRoot);
                }
            }

            // Signals the handler so it runs its loop check now instead of after the one-second
            // wait.
            _queuedItem.Set();
            _logger.WriteLine(Severity.Debug, "Conflicts Clear Done");
        }

        public void CloseForms()
        {
            // Queued items are dropped before the visible dialog is closed.
            Clear();

            if (_conflictDialog != null && _conflictDialog.IsVisible)
            {
                this._conflictDialog.CloseForm();
            }
        }
        #endregion
    }
}
