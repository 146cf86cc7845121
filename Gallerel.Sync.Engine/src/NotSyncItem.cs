/*
 * Pairs a path with the reason it is not synced and the time it was last seen; NotSyncableFiles
 * creates these and updates the time.
 */
using System;
using Gallerel.Sync.Common;

namespace Gallerel.Sync.Engine {
    internal class NotSyncItem {
        public ReasonNotToSync ReasonNotToSync { get; set; }
        public DateTime LastVisited { get; set; }
        public String Path { get; set; }

        public NotSyncItem(ReasonNotToSync reasonNotToSync, DateTime lastVisited, String path) {
            ReasonNotToSync = reasonNotToSync;
            LastVisited = lastVisited;
            Path = path;
        }
    }
}
