namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Select an action to perform over the files or folders in conflict.
    /// </summary>
    public enum ConflictResolution
    {
        /// <summary>
        /// Specifies to replace the conflicted item with the local files or folders as they exists on your computer.
        /// </summary>
        Upload,

        /// <summary>
        /// Specifies to replace the conflicted item with the copy on bridafen.
        /// </summary>
        Download,

        /// <summary>
        /// Specifies to wait until you resolve the conflict manually.
        /// </summary>
        Stop,

        CopyAsWellAsConflict = Upload,
        CreateConflictCopy = Download,
        SyncError = Stop
    }
}
