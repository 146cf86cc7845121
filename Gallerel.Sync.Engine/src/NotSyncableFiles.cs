/*
 * Tracks paths that must not be synced, each tagged with a ReasonNotToSync, in an in-memory list,
 * and logs each add, refresh and removal at debug level. Paths match ignoring case under the
 * current culture, so 'A.jpg' and 'a.JPG' count as one path. The two-argument Remove and Contains
 * match a single reason, while the path-only overloads match any reason.
 */
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gallerel.Sync.Engine
{
    internal class NotSyncableFiles {

        /// <summary>
        /// Holds at most one entry per path-and-reason pair, since only AddOrUpdate adds to it; one
        /// path can still have several entries with different reasons.
        /// </summary>
        private readonly List<NotSyncItem> _notSyncableReported = new List<NotSyncItem>();
        private readonly ILogger _logger;

        public NotSyncableFiles(ILogger logger) {
            _logger = logger;
        }

        /// <summary>
        /// A new pair is stored with the current time; a pair already present only has LastVisited
        /// moved to now, so repeated reports never add duplicates.
        /// </summary>
        internal void AddOrUpdate(ReasonNotToSync reasonNotToSync, string path) {
            if (!_notSyncableReported.Any((f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase) && f.ReasonNotToSync == reasonNotToSync))) {
                _notSyncableReported.Add(new NotSyncItem(reasonNotToSync, DateTime.Now, path));
                _logger.WriteLine(Severity.Debug, String.Format("Added not syncable {0} '{1}'", reasonNotToSync, path));
            }
            else {
                var notSyncItem = _notSyncableReported.FirstOrDefault(f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase) && f.ReasonNotToSync == reasonNotToSync);
                if (notSyncItem != null) {                    
                    notSyncItem.ReasonNotToSync = reasonNotToSync;
                    notSyncItem.LastVisited = DateTime.Now;
                    _logger.WriteLine(Severity.Debug, String.Format("Updated not syncable {0} '{1}'", reasonNotToSync, path));
                }
            }
        }

        /// <summary>
        /// Removes only the entry for this reason; entries for the same path under other reasons
        /// stay.
        /// </summary>
        internal void Remove(ReasonNotToSync reasonNotToSync, string path) {
            var notSyncableItem = _notSyncableReported.FirstOrDefault(f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase) && f.ReasonNotToSync == reasonNotToSync);
            if (notSyncableItem != null) {
                _notSyncableReported.Remove(notSyncableItem);
                _logger.WriteLine(Severity.Debug, String.Format("Not syncable removed {0} '{1}'", reasonNotToSync, path));
            }
        }

        /// <summary>
        /// Drops every entry for the path whatever its reason, and logs once, only if something
        /// matched.
        /// </summary>
        internal void Remove(string path) {
            if (_notSyncableReported.Any(f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase))) {
                _notSyncableReported.RemoveAll(f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase));
                _logger.WriteLine(Severity.Debug, String.Format("Not syncable removed '{0}'", path));
            } 
        }

		internal bool Contains(ReasonNotToSync reasonNotToSync, string path) {
            return _notSyncableReported.Any(f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase) && f.ReasonNotToSync == reasonNotToSync);
        }

        internal bool Contains(string path) {
            return _notSyncableReported.Any(f => f.Path.Equals(path, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Empties the list without logging anything.
        /// </summary>
        internal void Clear() {
            _notSyncableReported.Clear();
        }

    }

    
}
