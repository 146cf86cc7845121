namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// Result of a file download.
    /// </summary>
    internal class DownloadFileResult
    {
        /// <summary>
        /// Whether the file has been downloaded.
        /// </summary>
        public bool IsDownloaded { get; set; }

        /// <summary>
        /// Whether the target file is opened in some application.
        /// </summary>
        public bool IsFileAlreadyOpened { get; set; }
    }
}
