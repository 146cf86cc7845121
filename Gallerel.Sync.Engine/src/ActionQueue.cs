using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Utilities;

namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// This queue maintains list of files to be synced
    /// Here, Dequeue operation removes all elements Skip actions
    /// </summary>
    internal class ActionQueue : IEnumerable<ActionQueueItem>
    {
        private readonly ConcurrentQueue<ActionQueueItem> _actionQueue = new ConcurrentQueue<ActionQueueItem>();
        private readonly ILogger _logger;
        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="logger"></param>
        public ActionQueue(ILogger logger)
        {
            _logger = logger;
        }

        internal void Enqueue(ActionQueueItem item)
        {
            _actionQueue.Enqueue(item);
            _logger.WriteLine(Severity.Verbose, "ActionQueue enqueued action: " + item);
        }

        internal ActionQueueItem Dequeue()
        {
            ActionQueueItem item;
            // Returns null when the queue is empty, so callers must handle null.
            if (!_actionQueue.TryDequeue(out item))
            {
                _logger.WriteLine(Severity.Debug, "Dequeue action error: Item has disappeared");
                return null;
            }
            _logger.WriteLine(Severity.Verbose, "Dequeue action: " + item);
            // Skip items are thrown away here. If only Skip items remain, the queue is drained and
            // null is returned instead of a Skip.
            while (QueueAction.Skip == item.Action)
            {
                // Loop until we get something legitimate
                if (!_actionQueue.TryDequeue(out item))
                {
                    return null; // drained
                }
                _logger.WriteLine(Severity.Verbose, "Dequeue action: " + item);
            }
            return item;

        }
        internal void Clear()
        {
            _actionQueue.Clear();
        }

        /// <summary>
        /// Checks if path is already in queue
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        internal bool Contains(string fullPath)
        {
            // Exact, case-sensitive string comparison. Skipped items carry an empty path.
            return _actionQueue.Any(a => a.FullPath.Equals(fullPath));
        }

        /// <summary>
        /// Checks if Queue is not empty
        /// </summary>
        /// <returns></returns>
        internal bool Any()
        {
            return !_actionQueue.IsEmpty;
        }

        public IEnumerator<ActionQueueItem> GetEnumerator()
        {
            // The ConcurrentQueue enumerator walks a moment-in-time snapshot, so concurrent
            // enqueues and dequeues do not invalidate it.
            return _actionQueue.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal bool IsParentFolderInQueueForDeletion(string fullPath)
        {
            // True when any queued folder delete contains fullPath, so work on a child of a folder
            // about to be deleted can be detected.
            return (from itemInQueue in _actionQueue where itemInQueue.Action == QueueAction.Delete && itemInQueue.IsFolder where IoUtils.IsPathInFolder(fullPath, itemInQueue.FullPath, false) select itemInQueue).Any();
        }

        internal void RemovePreviousDeletesForThisItemInQueue(string fullPath)
        {
            foreach (var queuedItemToDelete in _actionQueue)
            {
                if (queuedItemToDelete.FullPath.Equals(fullPath) && queuedItemToDelete.Action == QueueAction.Delete)
                {
                    // ConcurrentQueue cannot remove an item from the middle, so a matching delete
                    // is turned into Skip in place and Dequeue discards it later. The path is
                    // blanked so Contains and SameActionAtTail no longer match it.
                    queuedItemToDelete.Action = QueueAction.Skip;
                    queuedItemToDelete.FullPath = "";
                }
            }
        }

        /// <summary>
        /// Checks if same action is there at queue tail. 
        /// Event sequence which would give similar sequence is
        /// Local file creation followed by update
        /// </summary>
        /// <param name="action"></param>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        internal bool SameActionAtTail(QueueAction action, string fullPath)
        {
            if (!_actionQueue.IsEmpty)
            {
                // Enumerates a snapshot of the whole queue to reach the last item, so the cost
                // grows with queue length. Another thread may enqueue after the snapshot is taken.
                // The queue may have been emptied by the handler thread since the check above.
                var recentItem = _actionQueue.LastOrDefault();
                if (recentItem != null && recentItem.Action == action && recentItem.FullPath.Equals(fullPath))
                {
                    _logger.WriteLine(Severity.Debug, string.Format("Same Action {0} at tail for the {1}", recentItem, fullPath));
                    return true;
                }
            }
            return false;
        }
    }

}
