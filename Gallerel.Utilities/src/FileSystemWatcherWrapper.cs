using System;
using System.IO;
using System.Threading;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;

namespace Gallerel.Utilities
{
    /// <summary>
    /// Watches a folder and its sub folders. Created, Changed and Deleted notifications pass
    /// through a FileSystemEventAggregator, so a burst for one path and change type is raised
    /// once; renames and errors are raised as they come. After Dispose nothing is raised.
    /// </summary>
    public class FileSystemWatcherWrapper : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly FileSystemEventAggregator _aggregator;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public event FileSystemEventHandler Created;
        public event FileSystemEventHandler Changed;
        public event FileSystemEventHandler Deleted;
        public event RenamedEventHandler Renamed;
        public event ErrorEventHandler Error;

        public FileSystemWatcherWrapper(string path, string filter, Action<string, Severity> logAction,
            IFoldersToSync foldersToSync, IConfiguration configuration)
        {
            _aggregator = new FileSystemEventAggregator(logAction, foldersToSync);
            _watcher = new FileSystemWatcher(path, filter ?? "*") { IncludeSubdirectories = true };
            _watcher.Created += (sender, e) => RaiseAggregated(e);
            _watcher.Changed += (sender, e) => RaiseAggregated(e);
            _watcher.Deleted += (sender, e) => RaiseAggregated(e);
            _watcher.Renamed += (sender, e) => { if (!CancelToken.IsCancellationRequested) Renamed?.Invoke(this, e); };
            _watcher.Error += (sender, e) => Error?.Invoke(this, e);
            _watcher.EnableRaisingEvents = true;
        }

        public string Path
        {
            get { return _watcher.Path; }
            set { _watcher.Path = value; }
        }

        public CancellationToken CancelToken => _cancellation.Token;

        /// <summary>
        /// The handlers are read after the wait, so one detached meanwhile is not called.
        /// </summary>
        private async void RaiseAggregated(FileSystemEventArgs e)
        {
            if (await _aggregator.IsOperationAllowed(e.FullPath, e.ChangeType) && !CancelToken.IsCancellationRequested)
            {
                var handler = e.ChangeType == WatcherChangeTypes.Created ? Created
                    : e.ChangeType == WatcherChangeTypes.Changed ? Changed : Deleted;
                handler?.Invoke(this, e);
            }
        }

        public void Dispose()
        {
            _cancellation.Cancel();
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
        }
    }
}
