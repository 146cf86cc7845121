/*
 * Loads the file revision cache and starts revision polling for SyncIt, choosing between an
 * immediate sync and a top-folder poll.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// ISyncEngine members SyncIt calls.
    /// </summary>
    public partial class SyncEngine
    {
        public event Action<string> SyncFailureDetected;

        public event Action<string> NotifySyncResult;

        public event Action<string> SyncFailed;

        public string NewClientVersion { get; private set; }

        public void LoadRevInfoStore(bool reload)
        {
            // The file is read only when asked to reload or when nothing is loaded yet, so
            // repeated calls don't read it again.
            if (reload || !_fileInfoRepository.IsLoaded)
            {
                _fileInfoRepository.Load(_syncConfig.GetAppDataFilePathWithoutExtension() + _syncConfig.CacheExtension);
            }
        }

        public Task ExecuteRevInfoPolling(bool syncNow, bool fullPoll)
        {
            // When syncNow is true, fullPoll is ignored; otherwise the poll runs with false as its
            // second argument and cannot be cancelled.
            return syncNow ? SyncNow() : GetTopFoldersRevInfos(fullPoll, false, CancellationToken.None);
        }
    }
}
