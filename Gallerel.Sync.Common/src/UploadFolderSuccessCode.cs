namespace Gallerel.Sync.Common
{
    /// <summary>
    /// Result of creating a folder on the server; Success is the default value 0.
    /// </summary>
    public enum UploadFolderSuccessCode
    {
        /// <summary>
        /// Folder is created on the server
        /// </summary>
        Success,

        /// <summary>
        /// Folder is not created on the server
        /// </summary>
        Fail,

        /// <summary>
        /// Folder could not be created on the server and must be deleted locally. This can happen because the folder contains unsyncable file or folder
        /// </summary>
        NeedsDelete,

        Created = Success,
        NoError = Success,
        FolderConflict = NeedsDelete,
        NotSyncable = NeedsDelete,
        Conflict = Fail
    }
}
