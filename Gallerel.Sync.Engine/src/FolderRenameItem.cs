#region Folder Rename helper classes

namespace Gallerel.Sync.Engine
{
    /// <summary>
    /// Folder rename item class.
    /// </summary>
    internal class FolderRenameItem
    {

        /// <summary>
        /// New folder name on client side.
        /// </summary>
        public string NewNameOnClient { get; set; }

        /// <summary>
        /// New Folder name on server side.
        /// </summary>
        public string NewNameOnServer { get; set; }

        /// <summary>
        /// Old Folder name on server side.
        /// </summary>
        public string OldNameOnServer { get; set; }
    }
}
#endregion
