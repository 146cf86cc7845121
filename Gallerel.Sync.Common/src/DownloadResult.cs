/*
 * Reports a finished or cancelled download with its local path and MD5. The values are fixed at
 * construction because the setters are private.
 */
namespace Gallerel.Sync.Common
{
    public class DownloadResult
    {
        public DownloadResult(string fullPath, string localMd5, bool isCancellationRequested)
        {
            FullPath = fullPath;
            LocalMd5 = localMd5;
            IsCancellationRequested = isCancellationRequested;
        }

        public string FullPath { get; private set; }
        public string LocalMd5 { get; private set; }
        public bool IsCancellationRequested { get; private set; }
    }
}
