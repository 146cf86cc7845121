/*
 * Filters bursts of duplicate file-system notifications. The first call for a path records an
 * event and waits until no repeat has come for 300 ms. Calls for the same path that arrive during
 * that wait mark the shared record as repeated and are refused. Records sit in _fileOperations,
 * keyed by path and then by change type, and are removed once a call is allowed. Folders marked
 * not to sync are refused before any of this.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using System;
using System.Threading.Tasks;

namespace Gallerel.Utilities
{
    public class FileSystemEventAggregator
    {
        /// <summary>
        /// This is both the quiet period the first call waits for and the gap above which a repeat
        /// counts as a separate event.
        /// </summary>
        private const int AggregatingThreshold = 300; // in milliseconds
        private readonly Action<string, Severity> _logAction;
        private readonly IFoldersToSync _foldersToSync;
        /// <summary>
        /// Maps each path to its change types and then to the event record that the waiting first
        /// call shares with later repeats.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<WatcherChangeTypes, FileSystemEvent>> _fileOperations = new ConcurrentDictionary<string, ConcurrentDictionary<WatcherChangeTypes, FileSystemEvent>>();

        internal FileSystemEventAggregator(Action<string, Severity> logAction, IFoldersToSync foldersToSync)
        {
            _logAction = logAction;
            _foldersToSync = foldersToSync;
        }

        public bool Contains(string filePath)
        {
            return _fileOperations.ContainsKey(filePath);
        }

        public bool Any()
        {
            return _fileOperations.Any();
        }

        internal async Task<bool> IsOperationAllowed(string path, WatcherChangeTypes changeType)
        {
            // A path without an extension is treated as a folder, so its own last segment is
            // checked; for a file, the parent folder's name is checked. The name match is
            // case-sensitive.
            var isFile = System.IO.Path.HasExtension(path);
            string folderPath = isFile ? Path.GetDirectoryName(path) : Path.GetFileName(path);
            var name = new DirectoryInfo(folderPath).Name;
            if (_foldersToSync != null && _foldersToSync.FoldersToSync.Any(f => (f.Name.Equals(name, StringComparison.InvariantCulture) && f.Sync == false)))
                return false;

            if (Contains(path))
            {
                Log("Repeated", path, changeType);
                var fileOperations = _fileOperations[path];
                FileSystemEvent fs;
                if (fileOperations.ContainsKey(changeType))
                {
                    fs = fileOperations[changeType];
                    Log(string.Format("EventTime = {0}", fs.EventTime), path, changeType);
                }
                else
                {
                    // A different change type on a tracked path gets a record that is never
                    // stored, so its span is near zero and the call returns false.
                    fs = new FileSystemEvent {EventTime = DateTime.Now};
                    Log("Had a file previously, but different operation", path, changeType);
                }
                fs.IsRepeated = true;
                fs.LastRepeatedTime = DateTime.Now;
                // The span is measured from the previous event or repeat, because EventTime is
                // reset below. For example, an event at 0 ms and a repeat at 100 ms give 100 ms,
                // so the repeat is refused and the waiter's LastRepeatedTime moves to 100 ms.
                var span = fs.LastRepeatedTime - fs.EventTime;
                Log(string.Format("Time interval: {0}", span.TotalMilliseconds), path, changeType);
                fs.EventTime = DateTime.Now;
                var isRepeatedFromDifferentSources = span.TotalMilliseconds > AggregatingThreshold;

                // Only a gap over 300 ms allows the call, and then the old record for the path is
                // dropped.
                if (isRepeatedFromDifferentSources)
                {
                    if (fileOperations.ContainsKey(changeType))
                    {
                        FileSystemEvent tempdata;
                        fileOperations.TryRemove(changeType, out tempdata);
                        ConcurrentDictionary<WatcherChangeTypes, FileSystemEvent> tempConcurrentDictionary;
                        _fileOperations.TryRemove(path, out tempConcurrentDictionary);
                    }
                }
                return isRepeatedFromDifferentSources;
            }

            var fileSystemEvent = new FileSystemEvent { EventTime = DateTime.Now };
            var operations = new ConcurrentDictionary<WatcherChangeTypes,FileSystemEvent>();            
            operations.TryAdd(changeType, fileSystemEvent);
            _fileOperations.TryAdd(path, operations);
            Log("Waiting for repeated event", path, changeType);
            // Each repeat moves LastRepeatedTime forward and so lengthens this wait. With one
            // repeat at 100 ms, the check at 300 ms sees 200 ms elapsed and loops, and the loop
            // exits at 600 ms.
            do
            {
                await Task.Delay(AggregatingThreshold).ConfigureAwait(false);
            } while ((DateTime.Now - fileSystemEvent.LastRepeatedTime).TotalMilliseconds < AggregatingThreshold);

            Log(string.Format("Is repeated while waiting: {0}", fileSystemEvent.IsRepeated), path, changeType);
            var result = fileSystemEvent.IsRepeated == false || ((DateTime.Now - fileSystemEvent.LastRepeatedTime).TotalMilliseconds > AggregatingThreshold);

            // Removing the path lets the next event for it start a fresh wait.
            if ( result && operations.ContainsKey(changeType))
            {
                FileSystemEvent tempFileSystemEventData;
                operations.TryRemove(changeType, out tempFileSystemEventData);
                ConcurrentDictionary<WatcherChangeTypes, FileSystemEvent> tempData;
                _fileOperations.TryRemove(path, out tempData);

            }
            return result;
        }

        /// <summary>
        /// Does nothing when no log action was given; messages are sent at Verbose severity.
        /// </summary>
        private void Log(string message, string filePath, WatcherChangeTypes changeType)
        {
            if (_logAction != null)
                _logAction(String.Format("----------AGGREGATOR: {0} {1} {2}", filePath, changeType, message), Severity.Verbose);
        }
    }
}
